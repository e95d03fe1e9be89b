// Stand-in for BestHTTP's HTTPResponse and HTTPRange (the BestHTTP library).
using System;
using System.Collections.Generic;
using System.Net.Http;

namespace BestHTTP {
	public class HTTPResponse {
		private readonly List<byte[]> _fragments = new List<byte[]>();

		public int StatusCode { get; private set; }
		/// <summary>
		/// This stub counts a 304 as failure, whereas BestHTTP's IsSuccess also accepts 304.
		/// </summary>
		public bool IsSuccess { get { return StatusCode >= 200 && StatusCode < 300; } }
		/// <summary>Response and content headers, by lower-case name.</summary>
		public Dictionary<string, List<string>> Headers { get; private set; }
		public bool IsStreamingFinished { get; internal set; }

		internal HTTPResponse(HttpResponseMessage message) {
			StatusCode = (int)message.StatusCode;
			Headers = new Dictionary<string, List<string>>();
			foreach (var pair in message.Headers.NonValidated) Add(pair.Key, pair.Value);
			foreach (var pair in message.Content.Headers.NonValidated) Add(pair.Key, pair.Value);
		}

		private void Add(string name, IEnumerable<string> values) {
			List<string> list;
			if (!Headers.TryGetValue(name.ToLowerInvariant(), out list)) {
				Headers[name.ToLowerInvariant()] = list = new List<string>();
			}
			list.AddRange(values);
		}

		public List<string> GetHeaderValues(string name) {
			List<string> values;
			return Headers.TryGetValue(name.ToLowerInvariant(), out values) ? values : null;
		}

		public bool HasHeaderWithValue(string headerName, string value) {
			var values = GetHeaderValues(headerName);
			return values != null && values.Exists(v => string.Equals(v, value, StringComparison.OrdinalIgnoreCase));
		}

		public HTTPRange GetRange() {
			var values = GetHeaderValues("content-range");
			return values == null ? null : HTTPRange.Parse(values[0]);
		}

		internal void AddFragment(byte[] fragment) {
			lock (_fragments) _fragments.Add(fragment);
		}

		/// <summary>The fragments received since the last call, or null when there are none.</summary>
		public List<byte[]> GetStreamedFragments() {
			lock (_fragments) {
				if (_fragments.Count == 0) return null;
				var result = new List<byte[]>(_fragments);
				_fragments.Clear();
				return result;
			}
		}
	}

	public class HTTPRange {
		public int FirstBytePos { get; private set; }
		public int LastBytePos { get; private set; }
		public int ContentLength { get; private set; }
		public bool IsValid { get; private set; }

		// "bytes A-B/L" or "bytes */L"
		internal static HTTPRange Parse(string header) {
			var range = new HTTPRange { FirstBytePos = -1, LastBytePos = -1, ContentLength = -1 };
			var text = header.Trim();
			if (text.StartsWith("bytes", StringComparison.OrdinalIgnoreCase)) text = text.Substring(5).Trim();
			var slash = text.IndexOf('/');
			var span = slash < 0 ? text : text.Substring(0, slash);
			int value;
			if (slash >= 0 && int.TryParse(text.Substring(slash + 1), out value)) range.ContentLength = value;
			var dash = span.IndexOf('-');
			int first, last;
			if (dash > 0 && int.TryParse(span.Substring(0, dash), out first) && int.TryParse(span.Substring(dash + 1), out last)) {
				range.FirstBytePos = first;
				range.LastBytePos = last;
				range.IsValid = first <= last;
			}
			return range;
		}

		public override string ToString() {
			return FirstBytePos + "-" + LastBytePos + "/" + ContentLength + (IsValid ? "" : " (invalid)");
		}
	}
}
