// Stand-in for the game's patch server (not part of the scripts): a small HTTP/1.1 file server on
// 127.0.0.1 with keep-alive, HEAD, Range (206/416), etag and last-modified, counting requests per path.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace PatchServerStandIn {
	public class PatchServer : IDisposable {
		private readonly string _root;
		private readonly ConcurrentDictionary<string, int> _counts = new ConcurrentDictionary<string, int>();
		private readonly ConcurrentDictionary<TcpClient, bool> _clients = new ConcurrentDictionary<TcpClient, bool>();
		private TcpListener _listener;

		public PatchServer(string rootDir) {
			_root = Path.GetFullPath(rootDir);
		}

		public string BaseUrl { get; private set; }

		/// <summary>The Accept-Ranges header sent with each file ("bytes" unless set).</summary>
		public string AcceptRanges { get; set; } = "bytes";

		public void Start() {
			_listener = new TcpListener(IPAddress.Loopback, 0);
			_listener.Start();
			BaseUrl = "http://127.0.0.1:" + ((IPEndPoint)_listener.LocalEndpoint).Port + "/";
			_ = AcceptLoop(_listener);
		}

		/// <summary>Requests (GET and HEAD alike) received for a URL path such as "/rev1/list.json.zip2".</summary>
		public int RequestCount(string path) {
			int count;
			return _counts.TryGetValue(path, out count) ? count : 0;
		}

		public void Stop() {
			if (_listener == null) return;
			_listener.Stop();
			_listener = null;
			foreach (var client in _clients.Keys) client.Close();
		}

		public void Dispose() {
			Stop();
		}

		private async Task AcceptLoop(TcpListener listener) {
			while (true) {
				TcpClient client;
				try {
					client = await listener.AcceptTcpClientAsync();
				} catch (Exception) {
					return;
				}
				_clients[client] = true;
				_ = Serve(client);
			}
		}

		private async Task Serve(TcpClient client) {
			try {
				using (client) {
					var stream = client.GetStream();
					var reader = new StreamReader(stream, Encoding.Latin1);
					while (true) {
						var requestLine = await reader.ReadLineAsync();
						if (string.IsNullOrEmpty(requestLine)) return;
						string range = null;
						bool close = false;
						string line;
						while (!string.IsNullOrEmpty(line = await reader.ReadLineAsync())) {
							int colon = line.IndexOf(':');
							if (colon < 0) continue;
							var name = line.Substring(0, colon).Trim().ToLowerInvariant();
							var value = line.Substring(colon + 1).Trim();
							if (name == "range") range = value;
							if (name == "connection" && value.Equals("close", StringComparison.OrdinalIgnoreCase)) close = true;
						}
						var parts = requestLine.Split(' ');
						if (parts.Length < 3) return;
						if (parts[2] == "HTTP/1.0") close = true;
						await Answer(stream, parts[0], parts[1], range, close);
						if (close) return;
					}
				}
			} catch (Exception) {
				// the client went away or the server stopped
			} finally {
				_clients.TryRemove(client, out _);
			}
		}

		private async Task Answer(Stream stream, string method, string target, string range, bool close) {
			var path = Uri.UnescapeDataString(target.Split('?')[0]);
			_counts.AddOrUpdate(path, 1, (key, n) => n + 1);
			var file = new FileInfo(Path.Combine(_root, path.TrimStart('/')));
			var head = new StringBuilder();
			long start = 0, end = 0;
			int status;
			if (method != "GET" && method != "HEAD") {
				status = 405;
			} else if (!file.Exists) {
				status = 404;
			} else {
				long length = file.Length;
				status = 200;
				end = length - 1;
				if (range != null && range.StartsWith("bytes=") && !range.Contains(",")) {
					var bounds = range.Substring(6).Split('-');
					long first, last;
					if (bounds.Length == 2 && long.TryParse(bounds[0], out first)) {
						if (first >= length) {
							status = 416;
							head.Append("Content-Range: bytes */").Append(length).Append("\r\n");
						} else {
							status = 206;
							start = first;
							if (long.TryParse(bounds[1], out last) && last < end) end = last;
							head.Append("Content-Range: bytes ").Append(start).Append('-').Append(end).Append('/').Append(length).Append("\r\n");
						}
					}
				}
				head.Append("Accept-Ranges: ").Append(AcceptRanges).Append("\r\n");
				head.Append("ETag: \"").Append(length.ToString("x")).Append('-').Append(file.LastWriteTimeUtc.Ticks.ToString("x")).Append("\"\r\n");
				head.Append("Last-Modified: ").Append(file.LastWriteTimeUtc.ToString("r", CultureInfo.InvariantCulture)).Append("\r\n");
				head.Append("Content-Type: application/octet-stream\r\n");
			}
			long count = status == 200 || status == 206 ? end - start + 1 : 0;
			head.Append("Content-Length: ").Append(count).Append("\r\n");
			head.Append(close ? "Connection: close\r\n" : "Connection: keep-alive\r\n");
			var reason = status == 200 ? "OK" : status == 206 ? "Partial Content" : status == 404 ? "Not Found"
				: status == 416 ? "Range Not Satisfiable" : "Method Not Allowed";
			var bytes = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + " " + reason + "\r\n" + head + "\r\n");
			await stream.WriteAsync(bytes, 0, bytes.Length);
			if (method == "GET" && count > 0) {
				using (var input = file.OpenRead()) {
					input.Position = start;
					var buffer = new byte[64 * 1024];
					while (count > 0) {
						int read = await input.ReadAsync(buffer, 0, (int)Math.Min(buffer.Length, count));
						if (read <= 0) break;
						await stream.WriteAsync(buffer, 0, read);
						count -= read;
					}
				}
			}
			await stream.FlushAsync();
		}
	}
}
