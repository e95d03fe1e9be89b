// Stand-in for BestHTTP's HTTPRequest (the BestHTTP library), sending through System.Net.Http.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace BestHTTP {
	public class HTTPRequest : IDisposable {
		private readonly Uri _uri;
		private readonly HTTPMethods _method;
		private readonly bool _keepAlive;
		private readonly Dictionary<string, string> _headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		private readonly CancellationTokenSource _abort = new CancellationTokenSource();
		private volatile bool _done;     // the final callback was made (or the request was disposed)
		private volatile bool _aborted;
		private int _notifyPending;      // 1 while a fragment callback waits in the queue

		public bool UseStreaming;
		public int StreamFragmentSize = 4096 * 10;
		public TimeSpan ConnectTimeout = TimeSpan.FromSeconds(20);
		public TimeSpan Timeout = TimeSpan.Zero;   // zero: no limit on the whole request
		public bool IsCookiesEnabled;               // cookies are never sent or kept
		public OnRequestFinishedDelegate Callback;

		public HTTPRequest(Uri uri, HTTPMethods methodType, bool isKeepAlive, bool disableCache) {
			_uri = uri;
			_method = methodType;
			_keepAlive = isKeepAlive;
		}

		public void SetHeader(string name, string value) {
			_headers[name] = value;
		}

		public void SetRangeHeader(int firstBytePos) {
			SetHeader("Range", "bytes=" + firstBytePos + "-");
		}

		public void Abort() {
			if (_done || _aborted) return;
			_aborted = true;
			_abort.Cancel();
		}

		/// <summary>Stops the transfer if it still runs; no callback is made after this.</summary>
		public void Dispose() {
			if (_done) return;
			_done = true;
			_abort.Cancel();
		}

		// Runs on a background task; every callback goes through HTTPManager's queue to the main thread.
		internal async Task Run() {
			HTTPResponse response = null;
			try {
				using (var timeout = new CancellationTokenSource())
				using (var linked = CancellationTokenSource.CreateLinkedTokenSource(_abort.Token, timeout.Token)) {
					if (Timeout > TimeSpan.Zero) timeout.CancelAfter(Timeout);
					var message = new HttpRequestMessage(new HttpMethod(_method.ToString().ToUpperInvariant()), _uri);
					foreach (var pair in _headers) message.Headers.TryAddWithoutValidation(pair.Key, pair.Value);
					if (!_keepAlive) message.Headers.ConnectionClose = true;
					using (var http = await HTTPManager.Client(ConnectTimeout).SendAsync(message, HttpCompletionOption.ResponseHeadersRead, linked.Token))
					using (var body = await http.Content.ReadAsStreamAsync(linked.Token)) {
						var result = new HTTPResponse(http);
						int size = Math.Max(1, StreamFragmentSize);
						var buffer = new byte[size];
						int filled = 0, read;
						while ((read = await body.ReadAsync(buffer, filled, size - filled, linked.Token)) > 0) {
							filled += read;
							if (filled < size) continue;
							result.AddFragment(buffer);
							buffer = new byte[size];
							filled = 0;
							if (UseStreaming) Notify(result);
						}
						if (filled > 0) result.AddFragment(buffer.AsSpan(0, filled).ToArray());
						response = result;
					}
				}
			} catch (Exception) {
				response = null; // refused, timed out, aborted or cut off: one null callback
			}
			HTTPManager.Enqueue(() => Finish(response));
		}

		private void Notify(HTTPResponse response) {
			if (Interlocked.Exchange(ref _notifyPending, 1) == 1) return;
			HTTPManager.Enqueue(() => {
				Interlocked.Exchange(ref _notifyPending, 0);
				if (!_done && !_aborted && Callback != null) Callback(this, response);
			});
		}

		private void Finish(HTTPResponse response) {
			if (_done) return;
			_done = true;
			if (_aborted) response = null;
			if (response != null) response.IsStreamingFinished = true;
			if (Callback != null) Callback(this, response);
		}
	}
}
