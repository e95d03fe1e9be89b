/*
 * Downloads a set of remote asset bundles through a three-stage pipeline with one queue and one
 * in-flight counter per stage. Each pending bundle is downloaded to a temp path, decompressed into
 * its real path, then verified. Start seeds the download queue and the progress map, checks free
 * storage, then calls Next, which launches as many workers as the thread budget allows. Each
 * worker callback decrements its counter, pushes the bundle to the next stage's queue on success
 * and calls Next again. The first failure is reported through Result, after which late callbacks
 * only log; success is reported once every queue and counter is empty.
 */
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using System;
using UnityEngine;

namespace AssetBundles
{
    public class BundleDownloader
    {
        #region Constructor

        private string _contentName;
        private List<RemoteBundleInfo> _requestedBundles;
        private List<RemoteBundleInfo> _completedBundles;
        private bool _isLzma;
        private Func<bool> _checkInternet;
        private string _cryptoKey128;
        private Action<BundleDownloader> _callback;
        /// <summary>
        /// Total number of workers of all stages allowed at once; Next decides how it is split
        /// between downloads and the later stages.
        /// </summary>
        private int _maxNumThreads;

        /// <summary>
        /// Each counter holds the workers started for its stage whose completion callback has not
        /// run yet; Next uses them both for throttling and for the completion check.
        /// </summary>
        private int _curNumDownloadTasks;
        private int _curNumDecompressTasks;
        private int _curNumVerifyDownloadTasks;
        private string _logTag;
        private ResultInfo<BundleDownloader> _result;

        public BundleDownloader(string contentName, IEnumerable<RemoteBundleInfo> bundles, int maxNumThreads, bool isLzma, Func<bool> checkInternet, string cryptoKey128)
        {
            _contentName = contentName;
            _requestedBundles = new List<RemoteBundleInfo>(bundles);
            // Sorted by compressedSize, largest first, so the biggest downloads are queued and
            // started earliest.
            _requestedBundles.Sort((a,b)=> { return b.compressedSize.CompareTo(a.compressedSize); });

            _completedBundles = new List<RemoteBundleInfo>();

            _maxNumThreads = maxNumThreads;
            _isLzma = isLzma;
            _checkInternet = checkInternet;
            _cryptoKey128 = cryptoKey128;

            _logTag = string.Format("[{0}-{1}]", "BundleDownloader", _contentName);
            _result = new ResultInfo<BundleDownloader>(this, _logTag);
        }

#endregion

#region Public Properties

        /// <summary>
        /// Per-bundle progress as reported by the workers; the required values come from the
        /// bundle's compressedSize and originalSize.
        /// </summary>
        public class BundleProgressInfo
        {
            public int downloadProgress;
            public int downloadRequired;
            public int decompressProgress;
            public int decompressRequired;
        } // public class BundleProgressInfo

        /// <summary>
        /// Keyed by the RemoteBundleInfo instances themselves; Start rebuilds it, and the worker
        /// progress callbacks update its entries in place.
        /// </summary>
        private Dictionary<RemoteBundleInfo, BundleProgressInfo> _progressMap = new Dictionary<RemoteBundleInfo, BundleProgressInfo>();

        public Dictionary<RemoteBundleInfo, BundleProgressInfo> ProgressMap
        {
            get { return _progressMap; }
        }

        public ResultInfo<BundleDownloader> Result
        {
            get { return _result; }
        }

        public List<RemoteBundleInfo> RequestedBundles
        {
            get { return _requestedBundles; }
        }

        public List<RemoteBundleInfo> CompletedBundles
        {
            get { return _completedBundles; }
        }

#endregion

#region Private Members

        /// <summary>
        /// Bundles enter the download queue in Start, move to the decompress queue after a
        /// successful download, and move to the verify queue after a successful decompress.
        /// </summary>
        private Queue<RemoteBundleInfo> _downloadQueue = new Queue<RemoteBundleInfo>();
        private Queue<RemoteBundleInfo> _decompressQueue = new Queue<RemoteBundleInfo>();
        private Queue<RemoteBundleInfo> _verifyDownloadQueue = new Queue<RemoteBundleInfo>();

        /// <summary>
        /// Both flags read BundleManager.SuppressLogs once, when the downloader is created.
        /// </summary>
        private bool _logV = !BundleManager.SuppressLogs;
        private bool _logI = !BundleManager.SuppressLogs;
        
#endregion

#region Public Methods

        public BundleDownloader Start(Action<BundleDownloader> callback)
        {
            _callback = callback;
            // The progress map is rebuilt on every Start.
            _progressMap.Clear();

            long totalFileSize = 0L;
            for (int i = 0; i < _requestedBundles.Count; i++)
            {
                RemoteBundleInfo info = _requestedBundles[i];
                BundleProgressInfo progress = new BundleProgressInfo();
                progress.downloadRequired = info.compressedSize;
                progress.decompressRequired = info.originalSize;
                _progressMap[info] = progress;
                // Bundles already flagged downloaded skip every stage: their progress is filled to
                // the required values and they go straight into the completed list.
                if (info.downloaded)
                {
                    progress.downloadProgress = progress.downloadRequired;
                    progress.decompressProgress = progress.decompressRequired;
                    _completedBundles.Add(info);
                    continue;
                }
                // Space needed is the sum of originalSize over bundles still to fetch; for
                // example, bundles of 300 MB and 200 MB need 500 MB.
                totalFileSize += info.originalSize;
                _downloadQueue.Enqueue(info);
            }
            
            var fspair = BundleFileUtil.GetFreeSpace(BundleManager.Instance.Settings.allowExternalStorage);
            // The check uses Value, the free space after the 512 MiB reserve, so a device with 900
            // MiB free fails for 500 MiB of content. The error carries both figures, and Next is
            // not called.
            if (fspair.Value<totalFileSize)
            {
                Result.OnError(callback, new InsufficientDiskSpaceException(totalFileSize, fspair.Value, fspair.Key, BundleFileUtil.NegateFreeSpace));
                return this;
            }

            // The downloaded-bundle list cache is discarded only when something will actually be
            // fetched.
            if (_downloadQueue.Count>0)
            {
                DownloadedBundleListCache.Delete();
                BundleManager.Instance.SetDownloadedBundleListCacheDirty(true);
            }
            
            Next();

            return this;
        }

        public int CountAllTasks()
        {
            return _curNumDownloadTasks + _curNumDecompressTasks + _curNumVerifyDownloadTasks;
        }

        public int CountDownloadTasks()
        {
            return _curNumDownloadTasks;
        }

        public int CountDecompressTasks()
        {
            return _curNumDecompressTasks;
        }

        public int CountVerifyDownloadTasks()
        {
            return _curNumVerifyDownloadTasks;
        }

#endregion

#region Private Methods

        // verify
        private bool CheckQueueAndStartVerifyDownload()
        {
            // Each CheckQueueAndStart method starts at most one worker and returns whether it did,
            // so Next can loop until the queue is empty or the slots are full.
            if (_verifyDownloadQueue.Count > 0)
            {
                RemoteBundleInfo remote = _verifyDownloadQueue.Dequeue();
                string tempPath = BundleFileUtil.GetTempBundlePath(remote.af_hash, remote.md_hash);
                string realPath = BundleFileUtil.GetRealBundlePath(remote.bundleName);
                
                if (_logV)
                {
                    Debug.LogFormat("{0} verify_download request '{1}'", _logTag, remote.bundleName);
                }

                // The counter is raised before the worker starts, so Next's throttling counts this
                // task immediately.
                _curNumVerifyDownloadTasks++;
                new VerifyDownloadWorker(remote, tempPath, realPath, _cryptoKey128)
                    .Start((VerifyDownloadWorker worker) =>
                    {
                        _curNumVerifyDownloadTasks--;
                        if (worker.Result.Success)
                        {
                            // The bundle is flagged downloaded on success even when the run has
                            // already finished, so a later Start given this same info skips it.
                            remote.downloaded = true;
                        }
                        // Once Result reports finished, late callbacks only log and stop, so no
                        // second error and no further work follow the first outcome.
                        if (Result.Finished)
                        {
                            if (_logI)
                            {
                                Debug.LogFormat("{0} verify_download callback '{1}': Interrupted by finished with {2}", _logTag, remote.bundleName, Result.Success ? "success" : "fail");
                            }
                            return;
                        }
                        if (!worker.Result.Success)
                        {
                            Result.OnError(_callback, worker.Result.Exception);
                            return;
                        }

                        // A bundle counts as completed only after verification; Next then refills
                        // the freed slot or reports success.
                        _completedBundles.Add(remote);
                        Next();
                    });
                return true;
            }
            return false;
        }
        // decompress
        private bool CheckQueueAndStartDecompress()
        {
            if (_decompressQueue.Count > 0)
            {
                RemoteBundleInfo remote = _decompressQueue.Dequeue();
                string tempPath = BundleFileUtil.GetTempBundlePath(remote.af_hash, remote.md_hash);
                string metaPath = tempPath + BundleFileUtil.resumeSuffix;
                string realPath = BundleFileUtil.GetRealBundlePath(remote.bundleName);
                string hashPath = realPath + BundleFileUtil.hashSuffix;
                
                if (_logV)
                {
                    Debug.LogFormat("{0} decompress request '{1}'", _logTag, remote.bundleName);
                }

                _curNumDecompressTasks++;
                new DecompressWorker(remote.bundleName, tempPath, realPath, _isLzma)
                    .Start((DecompressWorker worker) =>
                    {
                        _curNumDecompressTasks--;
                        if (!worker.Result.Success)
                        {
                            // On failure the temp file, its resume file, the real bundle and its
                            // hash file are deleted before the finished check, so this cleanup
                            // also happens after the run has ended.
                            BundleFileUtil.SafeDeleteFile(tempPath);
                            BundleFileUtil.SafeDeleteFile(metaPath);
                            BundleFileUtil.SafeDeleteFile(realPath);
                            BundleFileUtil.SafeDeleteFile(hashPath);
                        }
                        if (Result.Finished)
                        {
                            if (_logI)
                            {
                                Debug.LogFormat("{0} decompress callback '{1}': Interrupted by finished with {2}", _logTag, remote.bundleName, Result.Success ? "success" : "fail");
                            }
                            return;
                        }
                        if (!worker.Result.Success)
                        {
                            Result.OnError(_callback, worker.Result.Exception);
                            return;
                        }

                        _verifyDownloadQueue.Enqueue(remote);
                        Next();
                    },
                    (DecompressWorker worker, int progress, int required) =>
                    {
                        // Only the progress value is stored; the required size is already in the
                        // entry from Start.
                        BundleProgressInfo bundleProgress = _progressMap[remote];
                        bundleProgress.decompressProgress = progress;
                    });
                return true;
            }
            return false;
        }

        // download
        private bool CheckQueueAndStartDownload()
        {
            if (_downloadQueue.Count > 0)
            {
                RemoteBundleInfo remote = _downloadQueue.Dequeue();
                string tempPath = BundleFileUtil.GetTempBundlePath(remote.af_hash, remote.md_hash);
                
                if (_logV)
                {
                    Debug.LogFormat("{0} download request '{1}'", _logTag, remote.bundleName);
                }

                _curNumDownloadTasks++;
                // The URL gets the zip2 suffix, and the file is written to the hash-named temp
                // path that the decompress step later reads from.
                new DownloadWorker(remote.bundleName, remote.url + BundleFileUtil.zip2Suffix, tempPath, remote.compressedSize, true, _checkInternet)
                    .Start((DownloadWorker worker) =>
                    {
                        _curNumDownloadTasks--;
                        if (Result.Finished)
                        {
                            if (_logI)
                            {
                                Debug.LogFormat("{0} download callback '{1}': Interrupted by finished with {2}", _logTag, remote.bundleName, Result.Success ? "success" : "fail");
                            }
                            return;
                        }
                        if (!worker.Result.Success)
                        {
                            Result.OnError(_callback, worker.Result.Exception);
                            return;
                        }
                        
                        // A successfully downloaded bundle moves on to the decompress stage.
                        _decompressQueue.Enqueue(remote);
                        Next();
                    },
                    (DownloadWorker worker, int progress, int required) =>
                    {
                        BundleProgressInfo bundleProgress = _progressMap[remote];
                        bundleProgress.downloadProgress = progress;
                    });
                return true;
            }
            return false;
        }
        
        private void Next()
        {
            // Nothing new is started once Result has finished.
            if (Result.Finished)
            {
                return;
            }

            // download
            int maxDownloadTaskCount = _maxNumThreads;
            // At most two downloads run at once, whatever the thread budget.
            if (maxDownloadTaskCount > 2)
            {
                maxDownloadTaskCount = 2;
            }

            while (_curNumDownloadTasks < maxDownloadTaskCount) {
                if (CheckQueueAndStartDownload())
                {
                }
                else
                break;
            }
            
            // decompress & verify_download
            int maxPostDownloadTaskCount = _maxNumThreads - _curNumDownloadTasks;
            // Decompress and verify share whatever budget the running downloads leave: with
            // _maxNumThreads 4 and two downloads running, two of them may run; with 1, none start
            // while a download is in flight.
            while (_curNumDecompressTasks + _curNumVerifyDownloadTasks < maxPostDownloadTaskCount)
            {
                // Verification is tried before decompression, so bundles already decompressed
                // finish first.
                if (CheckQueueAndStartVerifyDownload())
                {
                    continue;
                }
                if (CheckQueueAndStartDecompress())
                {
                    continue;
                }

                    break;
            }
            if (_logV)
            {
                Debug.LogFormat("{0} [tasks/queue] download: {1}/{2} decompress: {3}/{4} verify_download: {5}/{6}", _logTag, _curNumDownloadTasks, _downloadQueue.Count, _curNumDecompressTasks, _decompressQueue.Count, _curNumVerifyDownloadTasks, _verifyDownloadQueue.Count);
            }
            
            // last task
            if (_curNumDownloadTasks == 0 && _downloadQueue.Count == 0 && _curNumDecompressTasks == 0 && _decompressQueue.Count == 0 && _curNumVerifyDownloadTasks == 0 && _verifyDownloadQueue.Count == 0)
            {
                // This point is reached only when every queue and counter is zero, meaning all
                // workers have called back. It is also reached at once when Start queued nothing.
                if (_logV)
                {
                    Debug.LogFormat("{0} Completed", _logTag);
                }
                Result.OnSuccess(_callback);
            }
        }

#endregion
    } // public class BundleDownloader
    
    /// <summary>
    /// Thrown by Start when content needs more than the free space left after the reserve.
    /// freeSpace holds that reduced figure, freeSpaceReal the measured one, and negateSpace the
    /// reserve.
    /// </summary>
    public class InsufficientDiskSpaceException : Exception
    {
        public long contentSize;
        public long freeSpace;
        public long freeSpaceReal;
        public long negateSpace;

        public InsufficientDiskSpaceException(long contentSize, long freeSpace, long freeSpaceReal, long negateSpace)
        {
            this.contentSize = contentSize;
            this.freeSpace = freeSpace;
            this.freeSpaceReal = freeSpaceReal;
            this.negateSpace = negateSpace;
        }

        public override string Message
        {
            // Free and needed space are shown in MiB with two decimals; for example, freeSpace
            // 402,653,184 and contentSize 524,288,000 give "(384.00/500.00)".
            get { return string.Format("Insufficient storage space ({0:F2}/{1:F2})", freeSpace * (1.0 / 1024.0 / 1024.0), contentSize * (1.0 / 1024.0 / 1024.0)); }
        }

        public override string ToString()
        {
            return Message;
        }
    }
}
