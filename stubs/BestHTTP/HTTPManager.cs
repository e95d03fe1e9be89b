// Stand-in for BestHTTP's HTTPManager and HTTPUpdateDelegator (the BestHTTP library): requests run on
// background tasks, and their callbacks are handed to the main thread from a hidden behaviour's Update.
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Threading;

namespace BestHTTP {
	public static class HTTPManager {
		private static readonly ConcurrentQueue<Action> _callbacks = new ConcurrentQueue<Action>();
		private static readonly ConcurrentDictionary<TimeSpan, HttpClient> _clients = new ConcurrentDictionary<TimeSpan, HttpClient>();
		private static HTTPUpdateDelegator _delegator;

		public static void SendRequest(HTTPRequest request) {
			if ((object)_delegator == null || !_delegator) {
				var go = new UnityEngine.GameObject("~HTTPUpdateDelegator");
				_delegator = go.AddComponent<HTTPUpdateDelegator>();
				UnityEngine.Object.DontDestroyOnLoad(go);
			}
			System.Threading.Tasks.Task.Run(request.Run);
		}

		internal static void Enqueue(Action callback) {
			_callbacks.Enqueue(callback);
		}

		// One client per connect timeout, since the handler holds it.
		internal static HttpClient Client(TimeSpan connectTimeout) {
			return _clients.GetOrAdd(connectTimeout, t => new HttpClient(new SocketsHttpHandler {
				AutomaticDecompression = DecompressionMethods.None,
				UseCookies = false,
				UseProxy = false,
				ConnectTimeout = t > TimeSpan.Zero ? t : Timeout.InfiniteTimeSpan,
			}) { Timeout = Timeout.InfiniteTimeSpan });
		}

		// Runs the callbacks queued before this call; one that throws is logged.
		internal static void Pump() {
			Action callback;
			for (int n = _callbacks.Count; n > 0 && _callbacks.TryDequeue(out callback); n--) {
				try {
					callback();
				} catch (Exception ex) {
					UnityEngine.Debug.LogException(ex);
				}
			}
		}
	}

	internal sealed class HTTPUpdateDelegator : UnityEngine.MonoBehaviour {
		private void Update() {
			HTTPManager.Pump();
		}
	}
}
