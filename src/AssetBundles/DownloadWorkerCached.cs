/*
 * Downloads one remote file to a local path, keeping a cache-metadata sidecar and a resume-marker
 * sidecar beside it so later runs can skip or resume the transfer. Start stores the callbacks and
 * runs Phase1, which checks connectivity and cache health and either succeeds at once or sends a
 * HEAD request. Phase2 takes the HEAD response, compares its headers and size with the saved
 * metadata, and starts a streaming GET, using a Range header when a partial file can be resumed.
 * The GET callback runs for every fragment batch, appending to the file and reporting progress.
 * DoDownloadEndWork marks the cache Done, and Result ensures only the first success or error
 * reaches the user callback.
 */
using System;
using System.IO;
using System.Collections.Generic;
using BestHTTP;

namespace AssetBundles {
public class DownloadWorkerCached {
	private Func<bool> _checkInternet;
	private string _contentName;
	private string _remoteUrl;
	private string _localPath;
	private int _size;
	private string _logTag;
	/// <summary>
	/// Starts as the constructor's canResume and is cleared when the server ignores or refuses
	/// Range; together with _triedWithoutResume it allows a single full restart after a failure.
	/// </summary>
	private bool _resumeSupported;
	private bool _triedWithoutResume;
	/// <summary>
	/// The existence of this marker file is what lets Phase2 treat an existing partial file as
	/// resumable.
	/// </summary>
	private string _resumeMetaPath;
	private string _wcacheMetaPath;
	private HTTPRequest _request;
	private Stream _localStream;
	private ResultInfo<DownloadWorkerCached> _result;

	/// <summary>
	/// Stored as the sync time in the metadata and passed to the cache health check.
	/// </summary>
	private long _currentTick;
	private Action<DownloadWorkerCached> _userCallback;
	private Action<DownloadWorkerCached, int, int> _progressCallback;
	/// <summary>
	/// Wrapper handed to every Result.OnSuccess/OnError call; it closes resources before the user
	/// sees the outcome.
	/// </summary>
	private Action<DownloadWorkerCached> _callback;

	/// <summary>
	/// Logging switches are read once, when the instance is built.
	/// </summary>
	private bool _logV = !BundleManager.SuppressLogs;
	private bool _logI = !BundleManager.SuppressLogs;
	private bool _traceResumable = !BundleManager.SuppressLogs && BundleFileUtil.traceResumable;
	private static bool cacheLog = true;

	public DownloadWorkerCached(string contentName, string remoteUrl, string localPath, int size, bool canResume, Func<bool> checkInternet) {
		_checkInternet = checkInternet;

		_contentName = contentName;
		_remoteUrl = remoteUrl;
		_localPath = localPath;
		_size = size;
		_resumeSupported = canResume;

		// Both sidecar paths are the data path plus a suffix, so they sit in the same directory as
		// the file.
		_resumeMetaPath = _localPath + WebCacheUtil.resumeSuffix;
		_wcacheMetaPath = _localPath + WebCacheUtil.metaSuffix;
		_logTag = string.Format("[CachedDownload-{0}]", _contentName);
		_result = new ResultInfo<DownloadWorkerCached>(this, _logTag);
	}

	public ResultInfo<DownloadWorkerCached> Result {
		get { return _result; }
	}

	/// <summary>
	/// Sends a HEAD request and passes the response, which may be null on failure, to callback; the
	/// request is disposed after the callback returns.
	/// </summary>
	private static void RequestHeaders(string url, Action<HTTPResponse> callback) {
		var request = new HTTPRequest(
			new Uri(url), 
			HTTPMethods.Head, 
			isKeepAlive:true, 
			disableCache:true); // the ability to *RE-USE* TCP CONNECTION
		// Asking for identity encoding keeps Content-Length equal to the number of bytes that end
		// up on disk.
		request.SetHeader("Accept-Encoding", "identity");
		request.UseStreaming = false;
		request.ConnectTimeout = TimeSpan.FromSeconds(20); // Time to Connect to the Server
		request.Timeout = TimeSpan.FromSeconds(20);        // Time to wait for the response
		request.IsCookiesEnabled = false;
		request.Callback = (originalRequest,response) => {
			callback(response);
			request.Dispose();
		};
		HTTPManager.SendRequest(request);
	}

	/// <summary>
	/// Converts a stored value with Convert.ChangeType; a value that cannot be converted throws
	/// rather than falling back to defaultValue.
	/// </summary>
	private static T GetValue<T>(Dictionary<string, object> map, string key, T defaultValue) {
		object rawValue;
		if (map.TryGetValue(key, out rawValue)) {
			return (T)Convert.ChangeType(rawValue, typeof(T));
		}
		return defaultValue;
	}

	/// <summary>
	/// Closes the stream before hashing, so the MD5 covers every written byte, then records the
	/// size, hash and Done status. The resume marker is deleted last.
	/// </summary>
	private void DoDownloadEndWork(Dictionary<string, object> meta) {
		if (cacheLog) {
			UnityEngine.Debug.LogFormat("{0} meta - saving Status.Done", _logTag);
		}
		CloseResources();
		meta[WebCacheUtil.keySyncTime] = _currentTick;
		meta[WebCacheUtil.keyFileSize] = _size;
		meta[WebCacheUtil.keyFileHash] = BundleFileUtil.GetMD5Hash(_localPath);
		meta[WebCacheUtil.keyStatus] = WebCacheUtil.Status.Done;
		WebCacheUtil.SaveMetaData(_wcacheMetaPath, meta);
		BundleFileUtil.SafeDeleteFile(_resumeMetaPath);
	}

	/// <summary>
	/// Returns this for chaining. The retry path also calls it again with the same callbacks, which
	/// restarts from Phase1.
	/// </summary>
	public DownloadWorkerCached Start(long currentTick, Action<DownloadWorkerCached> userCallback, Action<DownloadWorkerCached, int, int> progressCallback = null) {
		_currentTick = currentTick;
		_userCallback = userCallback;
		_progressCallback = progressCallback;
		// Final progress uses the real file length, so a failed download reports how far it
		// actually got.
		_callback = worker => {
			CloseResources();
			// Report 100% complete progress
			if (_progressCallback != null) {
				_progressCallback(this, BundleFileUtil.GetFileLength(_localPath), _size);
			}
			if (_userCallback != null) {
				_userCallback(worker);
			}
		};
		Phase1();
		return this;
	}

	/// <summary>
	/// Every failure here, including I/O exceptions, is routed to Result.OnError instead of being
	/// thrown to the caller.
	/// </summary>
	private void Phase1() {
		try {
			// Check internet
			if (_checkInternet != null && !_checkInternet()) {
				Result.OnError(_callback, new Exception(string.Format("{0} Unable to reach internet", _logTag)));
				return;
			}
			// Check local directory
			string hashDir = Directory.GetParent(_localPath).ToString();
			if (!Directory.Exists(hashDir)) {
				Directory.CreateDirectory(hashDir);
			}
			// Check local cache
			if (WebCacheUtil.IsCacheHealthy(_localPath, _wcacheMetaPath, _currentTick)) {
				if (cacheLog) {
					UnityEngine.Debug.LogFormat("{0} cache is online", _logTag);
				}
				Result.OnSuccess(_callback);
				return;
			}
			if (cacheLog) {
				UnityEngine.Debug.LogWarningFormat("{0} cache out of sync, requesting..", _logTag);
			}
			// Phase2 runs later from the HTTP callback and has its own try/catch.
			RequestHeaders(_remoteUrl, Phase2);
		} catch (Exception ex) {
			Result.OnError(_callback, ex);
		}
	}

	private void Phase2(HTTPResponse headResponse) {
		try {
			// Check internet
			if (_checkInternet != null && !_checkInternet()) {
				Result.OnError(_callback, new Exception(string.Format("{0} Unable to reach internet", _logTag)));
				return;
			}
			if (headResponse == null) {
				Result.OnError(_callback, new Exception(string.Format("{0} [HEAD] response == null", _logTag)));
				return;
			}
			if (!headResponse.IsSuccess) {
				Result.OnError(_callback, new Exception(string.Format("{0} [HEAD] !response.IsSuccess: {1}", _logTag, headResponse.StatusCode)));
				return;
			}
			// A missing Content-Length throws here, and the catch below reports it as an error.
			_size = Convert.ToInt32(headResponse.GetHeaderValues("content-length")[0]);

			// Check cache status
			var meta = new Dictionary<string, object>();
			foreach (var pair in headResponse.Headers) {
				if (WebCacheUtil.IsConcernHeader(pair.Key)) {
					var value = string.Join(",", pair.Value.ToArray());
					meta[pair.Key] = value;
				}
			}
			string error;
			var status = WebCacheUtil.GetCacheStatus(_localPath, _wcacheMetaPath, meta, _size, out error);
			// Done means the remote file still matches the local copy, so only the metadata is
			// refreshed.
			if (status == WebCacheUtil.Status.Done) {
				DoDownloadEndWork(meta);
				Result.OnSuccess(_callback);
				return;
			}
			// A dirty cache has the file and both sidecars deleted, and then falls through to a
			// fresh download.
			if (status == WebCacheUtil.Status.Dirty) {
				if (cacheLog) {
					UnityEngine.Debug.LogWarningFormat("{0} cache is dirty: {1}", _logTag, error);
				}
				if (cacheLog) {
					UnityEngine.Debug.LogFormat("{0} scrub all related files", _logTag);
				}
				BundleFileUtil.SafeDeleteFile(_localPath);
				BundleFileUtil.SafeDeleteFile(_resumeMetaPath);
				BundleFileUtil.SafeDeleteFile(_wcacheMetaPath);
			}
			if (cacheLog) {
				UnityEngine.Debug.LogFormat("{0} meta - saving Status.None", _logTag);
			}
			// Status None is saved before the download starts, so an interrupted transfer is never
			// mistaken for a finished one.
			meta[WebCacheUtil.keySyncTime] = _currentTick;
			meta[WebCacheUtil.keyFileSize] = _size;
			meta[WebCacheUtil.keyStatus] = WebCacheUtil.Status.None;
			WebCacheUtil.SaveMetaData(_wcacheMetaPath, meta);

			var resumePos = 0;
			// Resuming needs both server support and an existing marker. For example, if a
			// 1000-byte file stopped at 400 bytes and the marker exists, resumePos becomes 400;
			// otherwise the partial file is wiped and a new marker holding the name and size is
			// written.
			if ( !_resumeSupported || !File.Exists(_resumeMetaPath)) {
				if (!_resumeSupported) {
					_triedWithoutResume = true;
				}
				BundleFileUtil.SafeDeleteFile(_localPath);
				File.WriteAllLines(_resumeMetaPath, new string[]{ _contentName, _size.ToString() });
				if (_traceResumable) {
					UnityEngine.Debug.LogFormat("{0} Created resumable: {1}", _logTag, _resumeMetaPath);
				}
			} else {
				resumePos = BundleFileUtil.GetFileLength(_localPath);
				if (_logV) {
					UnityEngine.Debug.LogFormat("{0} Resume resumable, position: {1} bytes", _logTag, resumePos);
				}
			}

			// Create webquest
			_request = new HTTPRequest(new Uri(_remoteUrl), HTTPMethods.Get, isKeepAlive:true, disableCache:true); // the ability to *RE-USE* TCP CONNECTION
			_request.SetHeader("Accept-Encoding", "identity");
			// With streaming, the callback fires repeatedly with fragments of up to 128 KB instead
			// of once with the whole body.
			_request.UseStreaming = true;
			_request.StreamFragmentSize = 128 * 1024; // Choose a nice size! (default value: 50K)
			_request.ConnectTimeout = TimeSpan.FromSeconds(20); // Time to Connect to the Server
			_request.IsCookiesEnabled = false;
			if (resumePos > 0) {
				_request.SetRangeHeader(resumePos);
				if (_logV) {
					UnityEngine.Debug.LogWarningFormat("{0} Setting HTTP-Range: {1}", _logTag, resumePos);
				}
			}
			// requestCanceled marks failures that leave the partial data unusable; the catch then
			// deletes the file and the marker.
			_request.Callback = (originalRequest, response) => {
				var requestCanceled = false;
				try {
					if (Result.Finished) {
						// Should not get here
						if (_logV) {
							UnityEngine.Debug.LogWarningFormat("{0} Already finised", _logTag);
						}
						return;
					}
					// Ignores a late response for a request that CloseResources has already
					// replaced or cleared.
					if (originalRequest != _request) {
						if (_logI) {
							UnityEngine.Debug.LogWarningFormat("{0} Response for previous request", _logTag);
						}
						return;
					}
					if (response == null) {
						throw new Exception(string.Format("{0} HTTPResponse is null", _logTag));
					}
					// A 416 is success when the server's total length equals what is already on
					// disk. For example, resumePos 1000 with ContentLength 1000 finishes without
					// receiving a body.
					if (response.StatusCode == 416) {
						// Range is not valid for the resource, either bigger than its length, or invalid
						var range = response.GetRange();
						if (range != null && range.ContentLength == resumePos) {
							// Range is not satisfiable since we already have this file downloaded
							if (_logV) {
								UnityEngine.Debug.LogFormat("{0} Already have full content", _logTag);
							}
							// Report 100% complete progress
							if (_progressCallback != null) {
								_progressCallback(this, _size, _size);
							}
							DoDownloadEndWork(meta);
							Result.OnSuccess(_callback);
							return;
						}
						requestCanceled = true;
						throw new Exception(string.Format("{0} Requested range not satisfiable", _logTag));
					}
					// Received partial content is unwanted when we haven't already downloaded something
					if (resumePos > 0 && response.StatusCode == 200) {
						// From RFC2616 (HTTP/1.1):
						// 200 OK // If any of the Range requirements cannot be met, the server SHOULD respond with 200 (full content) and send the entire entity. 
						if (_resumeSupported) {
							_resumeSupported = false;
							if (_logI) {
								UnityEngine.Debug.LogWarningFormat("{0} Partial content isn't supported by the server, content can be downloaded as a whole.", _logTag);
							}
						}
					} else {
						// accept-ranges none makes the partial data useless; clearing
						// _resumeSupported lets the catch try one restart without resume.
						if (resumePos > 0 && response.HasHeaderWithValue("accept-ranges", "none")) {
							// Range is not supported on server side
							requestCanceled = true;
							_resumeSupported = false;
							throw new Exception(string.Format("{0} Server doesn't supports the 'Range' header! The file can't be downloaded in parts.", _logTag));
						}
						if (!response.IsSuccess) {
							throw new Exception(string.Format("{0} Response status code:  {1}", _logTag, response.StatusCode));
						}
					}

					var fragments = response.GetStreamedFragments();
					// Write content to a file
					if (fragments != null) {
						// First time? Create local file.
						if (_localStream == null) {
							// The stream is opened only on the first fragment batch; appending is
							// allowed only when the Content-Range starts exactly at resumePos.
							if (resumePos <= 0 || !_resumeSupported) {
								BundleFileUtil.SafeDeleteFile(_localPath);
								_localStream = File.Create(_localPath);
							} else {
								// Check Content-Range
								var receivedRange = response.GetRange();
								// For example, if resumePos is 400 but the server's range starts
								// at 0, appending would corrupt the file, so the request is
								// rejected.
								if (receivedRange == null || !receivedRange.IsValid || receivedRange.FirstBytePos != resumePos) {
									requestCanceled = true;
									throw new Exception(string.Format("{0} Received range is invalid: {1}", _logTag, receivedRange));
								}
								_localStream = File.Open(_localPath, FileMode.Append);
							}
						}
						// Write to file
						foreach (var fragment in fragments) {
							// A write failure is reported at once and rethrown, so the outer catch
							// aborts the request.
							try {
								_localStream.Write(fragment, 0, fragment.Length);
							} catch (Exception ex) {
								Result.OnError(_callback, ex);
								throw ex;
							}
						}
					}
					// The end of the stream is the only place a GET succeeds normally: final
					// progress is reported, then the metadata is set to Done.
					if (response.IsStreamingFinished) {
						// Report 100% complete progress
						if (_progressCallback != null) {
							_progressCallback(this, _size, _size);
						}
						DoDownloadEndWork(meta);
						Result.OnSuccess(_callback);
					} else {
						// Unable to reach internet -> Streaming stopped
						if (_checkInternet != null && !_checkInternet()) {
							var ex = new Exception(string.Format("{0} Unable to reach internet", _logTag));
							Result.OnError(_callback, ex);
						} else if (_progressCallback != null && _localStream != null) {
							// Report progress
							_progressCallback(this, (int)_localStream.Length, _size);
						}
					}
				} catch (Exception ex) {
					// When play mode stops, errors are dropped without reporting.
					if (!UnityEngine.Application.isPlaying) {
						// In editor, when we stop to play, we get lots of this exception.
						return;
					}
					// Delete when fatal error occur (There is no need this file)
					if (requestCanceled) {
						BundleFileUtil.SafeDeleteFile(_localPath);
						if (BundleFileUtil.SafeDeleteFile(_resumeMetaPath) && _traceResumable) {
							UnityEngine.Debug.LogFormat("{0} Deleted resumable", _logTag);
						}
					}
					// The request is aborted before deciding between a retry and an error report.
					originalRequest.Abort();
					if (!Result.Finished) {
						// One restart from Phase1 is allowed after resume has been disabled; a
						// second failure is reported.
						if (!_resumeSupported && !_triedWithoutResume) {
							// Just exception
							_triedWithoutResume = true;
							CloseResources();
							Start(_currentTick, _userCallback, _progressCallback);
						} else {
							Result.OnError(_callback, ex);
						}
					}
				}
			};

			// Send request
			HTTPManager.SendRequest(_request);
		} catch (Exception ex) {
			Result.OnError(_callback, ex);
		}
	}

	/// <summary>
	/// Can be called repeatedly. _request is cleared before Dispose so that later callbacks for it
	/// fail the originalRequest check.
	/// </summary>
	private void CloseResources() {
		if (_localStream != null) {
			_localStream.Dispose();
			_localStream = null;
		}
		if (_request != null) {
			var request = _request;
			_request = null;
			request.Dispose();
		}
	}
}
}
