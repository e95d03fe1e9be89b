using System;
using System.IO;
using System.Threading;
using UnityEngine;

namespace AssetBundles
{
    /// <summary>
    /// Decompresses a downloaded .zip2 temp file into the real bundle path on a new thread, with
    /// LzmaUtil or LZ4Util. The temp file is left for VerifyDownloadWorker to remove.
    /// </summary>
    public class DecompressWorker
    {
        private string _bundleName;
        private string _tempPath;
        private string _realPath;
        private bool _isLzma;
        private string _logTag;
        private Action<DecompressWorker> _callback;
        private Action<DecompressWorker, int, int> _progressCallback;

        private ResultInfo<DecompressWorker> _result;

        public DecompressWorker(string bundleName, string tempPath, string realPath, bool isLzma)
        {
            _bundleName = bundleName;
            _tempPath = tempPath;
            _realPath = realPath;
            _isLzma = isLzma;
            _logTag = string.Format("[Decompress-{0}]", _bundleName);
            _result = new ResultInfo<DecompressWorker>(this, _logTag);
        }

        public ResultInfo<DecompressWorker> Result
        {
            get { return _result; }
        }

        /// <summary>
        /// The progress callback runs on the worker thread with the bytes written so far and the
        /// bytes expected. The result reaches the callback through ResultInfo, on the main thread.
        /// </summary>
        public DecompressWorker Start(Action<DecompressWorker> callback, Action<DecompressWorker, int, int> progressCallback = null)
        {
            _callback = callback;
            _progressCallback = progressCallback;

            Thread workerThread = new Thread(new ThreadStart(Run));
            workerThread.Start();

            return this;
        }

        private void Run()
        {
            Exception exception = null;
            try
            {
                string realDir = Directory.GetParent(_realPath).ToString();
                if (!Directory.Exists(realDir))
                {
                    Directory.CreateDirectory(realDir);
                }

                if (_isLzma)
                {
                    LzmaUtil.Do(_tempPath, _realPath, false, 0, (inSize, inSizeReal, outSize, outSizeReal) =>
                    {
                        if (_progressCallback != null)
                        {
                            _progressCallback(this, outSize, outSizeReal);
                        }
                    });
                }
                else
                {
                    // LZ4Util returns null for input it can't decode, and writing null throws.
                    LZ4Util.Do(_tempPath, _realPath, false);
                    if (_progressCallback != null)
                    {
                        int written = (int)new FileInfo(_realPath).Length;
                        _progressCallback(this, written, written);
                    }
                }
            }
            catch (Exception e)
            {
                exception = new Exception(string.Format("{0} decompress failed: {1}", _logTag, e.Message), e);
            }

            if (exception != null)
            {
                Result.OnError(_callback, exception);
            }
            else
            {
                Result.OnSuccess(_callback);
            }
        }
    }
}
