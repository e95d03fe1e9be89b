using System;
using System.IO;
using BestHTTP;

namespace AssetBundles {
/// <summary>
/// Downloads one file with a streamed GET, as DownloadWorkerCached does after its HEAD check, but
/// with no header snapshot. A resume marker beside the file lets an interrupted download continue
/// with a Range request. The callback handed to Start runs once, through Result, after any outcome.
/// </summary>
public class DownloadWorker {
	private Func<bool> _checkInternet;
	private string _contentName;
	private string _remoteUrl;
	private string _localPath;
	private int _size;
	private string _logTag;
	private bool _resumeSupported;
	private bool _triedWithoutResume;
	private string _resumeMetaPath;
	private HTTPRequest _request;
	private Stream _localStream;
	private ResultInfo<DownloadWorker> _result;

	private Action<DownloadWorker> _userCallback;
	private Action<DownloadWorker, int, int> _progressCallback;
	private Action<DownloadWorker> _callback;

	private bool _logV = !BundleManager.SuppressLogs;
	private bool _logI = !BundleManager.SuppressLogs;
	private bool _traceResumable = !BundleManager.SuppressLogs && BundleFileUtil.traceResumable;

	public DownloadWorker(string contentName, string remoteUrl, string localPath, int size, bool canResume, Func<bool> checkInternet) {
		_checkInternet = checkInternet;

		_contentName = contentName;
		_remoteUrl = remoteUrl;
		_localPath = localPath;
		_size = size;
		_resumeSupported = canResume;

		// The marker holds the content name and size. BundleManager reads the name back at start.
		_resumeMetaPath = _localPath + BundleFileUtil.resumeSuffix;
		_logTag = string.Format("[Download-{0}]", _contentName);
		_result = new ResultInfo<DownloadWorker>(this, _logTag);
	}

	public ResultInfo<DownloadWorker> Result {
		get { return _result; }
	}

	/// <summary>
	/// The stream is closed before the resume marker is deleted, so a crash before that point
	/// leaves the download resumable rather than marked done.
	/// </summary>
	private void DoDownloadEndWork() {
		CloseResources();
		BundleFileUtil.SafeDeleteFile(_resumeMetaPath);
	}

	public DownloadWorker Start(Action<DownloadWorker> userCallback, Action<DownloadWorker, int, int> progressCallback = null) {
		_userCallback = userCallback;
		_progressCallback = progressCallback;
		// Every outcome funnels through this wrapper, which releases the file and request and then
		// reports the final on-disk length as progress.
		_callback = worker => {
			CloseResources();
			if (_progressCallback != null) {
				_progressCallback(this, BundleFileUtil.GetFileLength(_localPath), _size);
			}
			if (_userCallback != null) {
				_userCallback(worker);
			}
		};
		Run();
		return this;
	}

	private void Run() {
		try {
			// Check internet
			if (_checkInternet != null && !_checkInternet()) {
				Result.OnError(_callback, new Exception(string.Format("{0} Unable to reach internet", _logTag)));
				return;
			}
			// Check local directory
			string localDir = Directory.GetParent(_localPath).ToString();
			if (!Directory.Exists(localDir)) {
				Directory.CreateDirectory(localDir);
			}

			var resumePos = 0;
			// Without a resume marker, the partial file is untrustworthy and is deleted. The
			// marker is written before any bytes arrive.
			if (!_resumeSupported || !File.Exists(_resumeMetaPath)) {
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

			_request = new HTTPRequest(new Uri(_remoteUrl), HTTPMethods.Get, isKeepAlive:true, disableCache:true);
			// Identity encoding keeps the received bytes equal to the file on the server.
			_request.SetHeader("Accept-Encoding", "identity");
			_request.UseStreaming = true;
			_request.StreamFragmentSize = 128 * 1024;
			_request.ConnectTimeout = TimeSpan.FromSeconds(20);
			_request.IsCookiesEnabled = false;
			if (resumePos > 0) {
				_request.SetRangeHeader(resumePos);
				if (_logV) {
					UnityEngine.Debug.LogWarningFormat("{0} Setting HTTP-Range: {1}", _logTag, resumePos);
				}
			}
			_request.Callback = (originalRequest, response) => {
				var requestCanceled = false;
				try {
					if (Result.Finished) {
						return;
					}
					// After a retry calls Start, _request points to the new request, and stale
					// responses are dropped.
					if (originalRequest != _request) {
						if (_logI) {
							UnityEngine.Debug.LogWarningFormat("{0} Response for previous request", _logTag);
						}
						return;
					}
					if (response == null) {
						throw new Exception(string.Format("{0} HTTPResponse is null", _logTag));
					}
					if (response.StatusCode == 416) {
						// A 416 whose total length equals the partial file means it is complete.
						var range = response.GetRange();
						if (range != null && range.ContentLength == resumePos) {
							if (_logV) {
								UnityEngine.Debug.LogFormat("{0} Already have full content", _logTag);
							}
							DoDownloadEndWork();
							Result.OnSuccess(_callback);
							return;
						}
						requestCanceled = true;
						throw new Exception(string.Format("{0} Requested range not satisfiable", _logTag));
					}
					// A 200 answer to a Range request carries the whole file, which is then
					// written from the start.
					if (resumePos > 0 && response.StatusCode == 200) {
						if (_resumeSupported) {
							_resumeSupported = false;
							if (_logI) {
								UnityEngine.Debug.LogWarningFormat("{0} Partial content isn't supported by the server, content can be downloaded as a whole.", _logTag);
							}
						}
					} else {
						if (resumePos > 0 && response.HasHeaderWithValue("accept-ranges", "none")) {
							requestCanceled = true;
							_resumeSupported = false;
							throw new Exception(string.Format("{0} Server doesn't supports the 'Range' header! The file can't be downloaded in parts.", _logTag));
						}
						if (!response.IsSuccess) {
							throw new Exception(string.Format("{0} Response status code:  {1}", _logTag, response.StatusCode));
						}
					}

					var fragments = response.GetStreamedFragments();
					if (fragments != null) {
						if (_localStream == null) {
							if (resumePos <= 0 || !_resumeSupported) {
								BundleFileUtil.SafeDeleteFile(_localPath);
								_localStream = File.Create(_localPath);
							} else {
								// The reply must start exactly at resumePos before we append.
								var receivedRange = response.GetRange();
								if (receivedRange == null || !receivedRange.IsValid || receivedRange.FirstBytePos != resumePos) {
									requestCanceled = true;
									throw new Exception(string.Format("{0} Received range is invalid: {1}", _logTag, receivedRange));
								}
								_localStream = File.Open(_localPath, FileMode.Append);
							}
						}
						foreach (var fragment in fragments) {
							_localStream.Write(fragment, 0, fragment.Length);
						}
					}
					if (response.IsStreamingFinished) {
						DoDownloadEndWork();
						Result.OnSuccess(_callback);
					} else {
						if (_checkInternet != null && !_checkInternet()) {
							Result.OnError(_callback, new Exception(string.Format("{0} Unable to reach internet", _logTag)));
						} else if (_progressCallback != null && _localStream != null) {
							_progressCallback(this, (int)_localStream.Length, _size);
						}
					}
				} catch (Exception ex) {
					if (!UnityEngine.Application.isPlaying) {
						return;
					}
					// A rejected range makes the partial file useless.
					if (requestCanceled) {
						BundleFileUtil.SafeDeleteFile(_localPath);
						if (BundleFileUtil.SafeDeleteFile(_resumeMetaPath) && _traceResumable) {
							UnityEngine.Debug.LogFormat("{0} Deleted resumable", _logTag);
						}
					}
					originalRequest.Abort();
					if (!Result.Finished) {
						// One retry is allowed without resume.
						if (!_resumeSupported && !_triedWithoutResume) {
							_triedWithoutResume = true;
							CloseResources();
							Start(_userCallback, _progressCallback);
						} else {
							Result.OnError(_callback, ex);
						}
					}
				}
			};

			HTTPManager.SendRequest(_request);
		} catch (Exception ex) {
			Result.OnError(_callback, ex);
		}
	}

	/// <summary>
	/// Safe to call repeatedly, because fields are nulled before disposal.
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
