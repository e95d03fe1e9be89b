/*
 * Checks a fully downloaded bundle file on a background thread against the expected size and MD5
 * from its RemoteBundleInfo, and on success writes an encrypted verification file beside it. Start
 * stores the callback and launches Run on a new thread. Run reports through a ResultInfo, which
 * moves the completion onto the main thread. A failed check removes both the data file and its
 * verification file, so neither is left for later use.
 */
using System;
using System.Threading;
using UnityEngine;

namespace AssetBundles
{
    public class VerifyDownloadWorker
    {
        private RemoteBundleInfo _remote;
        private string _tempPath;
        private string _realPath;
        private string _cryptoKey128;
        private string _logTag;
        private Action<VerifyDownloadWorker> _callback;

        private ResultInfo<VerifyDownloadWorker> _result;

        public VerifyDownloadWorker(RemoteBundleInfo remote, string tempPath, string realPath, string cryptoKey128)
        {
            _remote = remote;
            _tempPath = tempPath;
            _realPath = realPath;
            _cryptoKey128 = cryptoKey128;
            _logTag = string.Format("[VerifyDownload-{0}]", _remote.bundleName);
            _result = new ResultInfo<VerifyDownloadWorker>(this, _logTag);
        }

        public ResultInfo<VerifyDownloadWorker> Result
        {
            get { return _result; }
        }

        /// <summary>
        /// Returns immediately; the callback fires later with this worker, whose Result tells
        /// success or failure.
        /// </summary>
        public VerifyDownloadWorker Start(Action<VerifyDownloadWorker> callback)
        {
            _callback = callback;

            Thread workerThread = new Thread(new ThreadStart(Run));
            workerThread.Start();

            return this;
        }

        private void Run()
        {
            string dataTempPath = _tempPath;
            string dataResumePath = dataTempPath + BundleFileUtil.resumeSuffix;

            string dataRealPath = _realPath;
            string hashRealPath = dataRealPath + BundleFileUtil.hashSuffix;

            Exception exception = null;

            // Leftover temporary and resume files for this bundle are deleted first, whatever the
            // outcome of the checks.
            BundleFileUtil.SafeDeleteFile(dataTempPath);
            BundleFileUtil.SafeDeleteFile(dataResumePath);

            // verify size
            int fileSize = BundleFileUtil.GetFileLength(dataRealPath);
            if (exception == null)
            {
                // Size is compared with originalSize; for example, 1024 bytes on disk against 2048
                // expected fails here and skips the hash comparison.
                if (fileSize != _remote.originalSize)
                {
                    exception = new Exception(string.Format("{0} file check '{1}': ! size: {2}/{3}", _logTag, _remote.bundleName, fileSize, _remote.originalSize));
                }
            }

            // verify hash
            string fileHash = BundleFileUtil.GetMD5Hash(dataRealPath);
            if (exception == null)
            {
                if (fileHash != _remote.md_hash)
                {
                    exception = new Exception(string.Format("{0} file check '{1}': ! hash: {2}/{3}", _logTag, _remote.bundleName, fileHash, _remote.md_hash));
                }
            }

            // save verification code
            if (exception == null)
            {
                try
                {
                    // The verification text joins the three remote hashes with '|' and is stored
                    // encrypted with the worker's crypto key.
                    string codeText = _remote.af_hash + "|" + _remote.tt_hash + "|" + _remote.md_hash;
                    System.IO.File.WriteAllText(hashRealPath, BasicCrypto.Encrypt(_cryptoKey128, codeText));
                }
                catch (Exception e)
                {
                    exception = e;
                }
            }

            // done
            if (exception != null)
            {
                // A failure at any step, including writing the verification file, deletes the data
                // file and the verification file before the error is reported.
                BundleFileUtil.SafeDeleteFile(dataRealPath);
                BundleFileUtil.SafeDeleteFile(hashRealPath);
                Result.OnError(_callback, exception);
            }
            else
            {
                Result.OnSuccess(_callback);
            }
        }
    }
}
