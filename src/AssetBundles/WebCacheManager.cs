/*
 * Downloads remote files into a local web cache through a main-thread singleton and hands them to
 * callers as bytes or textures. Concurrent requests for one relative path share a single download.
 * Lock counts holders per path in _resLocks, starts the download for the first holder, and queues
 * later ones or answers them at once. Every request callback must end with one Unlock, and the
 * last Unlock drops the entry. Download results and the retry loop in Update move entries through
 * ResourceStatus. On Awake, Init trims the cache directory, keeping the most recently synced
 * files.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using UnityEngine;


namespace AssetBundles
{
    public class WebCacheManager : MonoBehaviour
    {
        /// <summary>
        /// Per-path state: Downloading and PendingRetry queue new callbacks, Ready and Unreachable
        /// answer them immediately, and None marks a released entry.
        /// </summary>
        private enum ResourceStatus
        {
            None,
            Downloading,
            PendingRetry,
            Ready,
            Unreachable,
        }

        /// <summary>
        /// The default value disables retries; retryExpireMillis counts from the first Lock and
        /// retryDelayMillis from the latest failure, both in milliseconds as returned by
        /// CommonUtil.CurrentTimeMillis.
        /// </summary>
        public struct RetryPolicy
        {
            public bool retryEnabled;
            public long retryExpireMillis;
            public long retryDelayMillis;
        }

        /// <summary>
        /// One shared entry per relative path; its settings come from the first holder, and
        /// pendingCallbacks gathers the callbacks awaiting the download outcome.
        /// </summary>
        private class ResourceLock
        {
            public bool allowMobile;
            public string remoteUrl;
            public string relativePath;
            public string localPath;
            public RetryPolicy retryPolicy;
            public int refCount;
            public ResourceStatus resStatus;
            public int downloadTryCount;
            public long downloadFailedTime;
            public long downloadExpireTime;
            public List<Action<string>> pendingCallbacks = new List<Action<string>>();
        }

        private Dictionary<string, ResourceLock> _resLocks = new Dictionary<string, ResourceLock>();
        /// <summary>
        /// Key buffer reused by Update on every frame instead of allocating a new list.
        /// </summary>
        private List<string> _tempResourceNames = new List<string>();
        private RetryPolicy _dontRetryPolicy = default(RetryPolicy);

        private static WebCacheManager _instance;
        private const string _logTag = "[WebCacheManager]";

        /// <summary>
        /// Created on first access only while the application is playing; outside play mode this
        /// returns null unless an instance already exists.
        /// </summary>
        public static WebCacheManager Instance
        {
            get
            {
                if (_instance == null && Application.isPlaying)
                {
                    _instance = new GameObject("~WebCacheManager").AddComponent<WebCacheManager>();
                }
                return _instance;
            }
        }

        public static bool HasInstance
        {
            get { return _instance != null; }
        }

        /// <summary>
        /// DontDestroyOnLoad keeps the cache and its locks alive across scene changes; Init then
        /// trims the cache directory once per instance.
        /// </summary>
        private void Awake()
        {
            UnityEngine.Object.DontDestroyOnLoad(this.gameObject);
            Init();
        }

        /// <summary>
        /// Destroys the singleton so that the next Instance access during play creates a fresh one
        /// and runs Init again.
        /// </summary>
        public static void DestroyExplicit()
        {
            if (_instance)
            {
                UnityEngine.Object.Destroy(_instance.gameObject);
                _instance = null;
            }
        }

        /// allowMobile     is this resource can be download when connected to metered network?
        /// remoteUrl       url
        /// relativePath    unique local relative path (bundlename)
        /// callback        what you should do when the resource is available. the param is the file content, or null.
        public void GetRemoteBytes(bool allowMobile, string remoteUrl, string relativePath, Action<byte[]> callback)
        {
            GetRemoteBytesEx(allowMobile, remoteUrl, relativePath, _dontRetryPolicy, callback);
        }

        /// allowMobile     is this resource can be download when connected to metered network?
        /// remoteUrl       url
        /// relativePath    unique local relative path (bundlename)
        /// retryPolicy     configure retry policy
        /// callback        what you should do when the resource is available. the param is the file content, or null.
        public void GetRemoteBytesEx(bool allowMobile, string remoteUrl, string relativePath, RetryPolicy retryPolicy, Action<byte[]> callback)
        {
            // A null localPath means the download failed and is passed on as null bytes, as is a
            // file read failure; Unlock runs once after the caller's callback returns or throws,
            // balancing this Lock.
            Lock(allowMobile, remoteUrl, relativePath, retryPolicy, (string localPath) => {
                try
                {
                    if (localPath == null)
                    {
                        callback(null);
                    }
                    else
                    {
                        byte[] bytes = null;
                        try
                        {
                            bytes = System.IO.File.ReadAllBytes(localPath);
                        }
                        catch (Exception e)
                        {
                            if (logI) Debug.LogErrorFormat("{0} {1} error reading file", _logTag, relativePath);
                            if (logI) Debug.LogException(e);
                        }
                        callback(bytes);
                    }
                }
                catch (Exception e)
                {
                    if (logI) Debug.LogException(e);
                }
                Unlock(relativePath);
            });
        }

        /// allowMobile is this resource can be download when connected to metered network?
        /// remoteUrl   url
        /// relativePath unique local relative path (bundlename)
        /// callback        NULLABLE, what you should do when the resource is available. the param is Texture2D.
        public TextureRequest GetTexture(bool allowMobile, string remoteUrl, string relativePath, Action<Texture2D> callback = null)
        {
            return GetTexture(allowMobile, remoteUrl, relativePath, null, callback);
        }

        /// allowMobile is this resource can be download when connected to metered network?
        /// remoteUrl   url
        /// relativePath unique local relative path (bundlename)
        /// texture     NULLABLE, pass your instance for WebCacheManager to load the image into. if you don't provide, WebCacheManager will use WWW instead.
        /// callback        NULLABLE, what you should do when the resource is available. the param is Texture2D.
        public TextureRequest GetTexture(bool allowMobile, string remoteUrl, string relativePath, Texture2D texture, Action<Texture2D> callback = null)
        {
            return GetTextureEx(allowMobile, remoteUrl, relativePath, _dontRetryPolicy, texture, callback);
        }

        /// allowMobile is this resource can be download when connected to metered network?
        /// remoteUrl   url
        /// retryPolicy configure retry policy
        /// relativePath unique local relative path (bundlename)
        /// texture     NULLABLE, pass your instance for WebCacheManager to load the image into. if you don't provide, WebCacheManager will use WWW instead.
        /// callback        NULLABLE, what you should do when the resource is available. the param is Texture2D.
        public TextureRequest GetTextureEx(bool allowMobile, string remoteUrl, string relativePath, RetryPolicy retryPolicy, Texture2D texture, Action<Texture2D> callback = null)
        {
            // The returned request lets the caller poll isDone and texture or cancel; cancellation
            // is only seen when the lock callback runs, so cancelling after that has no effect.
            TextureRequest request = new TextureRequest();
            Lock(allowMobile, remoteUrl, relativePath, retryPolicy, (string localPath) => {
                // A cancelled request releases its lock and finishes with null without calling the
                // caller's callback.
                if(request.isCanceled)
                {
                    if (logV) Debug.LogFormat("{0} {1} download_cb: caller canceled operation", _logTag, relativePath);
                    Unlock(relativePath);
                    request.Finish(null);
                    return;
                }

                if (localPath == null)
                {
                    if (logV) Debug.LogFormat("{0} {1} download_cb: null", _logTag, relativePath);
                    Unlock(relativePath);
                    if (callback != null) callback(null);
                    request.Finish(null);
                    return;

                }
                
                // Without a caller-supplied texture, the file is loaded by a coroutine that takes
                // over the Unlock, so the lock is held until that load ends.
                if (texture == null)
                {
                    if (logV) Debug.LogFormat("{0} {1} download_cb: from WWW", _logTag, relativePath);
                    StartCoroutine(LoadTextureFromFileAndUnlock(relativePath, localPath, request, callback));
                }
                else
                {
                    try
                    {
                        if (logV) Debug.LogFormat("{0} {1} download_cb: from byte[]", _logTag, relativePath);

                        bool success = false;
                        try
                        {
                            byte[] bytes = System.IO.File.ReadAllBytes(localPath);
                            // LoadImage returns false for data it cannot decode; then both the
                            // callback and the request get null instead of the texture.
                            success = texture.LoadImage(bytes);
                        }
                        catch (Exception e)
                        {
                            if (logI) Debug.LogErrorFormat("{0} {1} error loading texture", _logTag, relativePath);
                            if (logI) Debug.LogException(e);
                        }

                        if (callback != null) callback(success ? texture : null);
                        request.Finish(success ? texture : null);
                    }
                    catch (Exception e)
                    {
                        if (logI) Debug.LogException(e);
                    }
                    finally
                    {
                        Unlock(relativePath);
                    }
                }

            });
            return request;
        }



        /// <summary>
        /// Loads the cached file as a texture through WWW using a file URI built from the local
        /// path; any failure leaves the texture null, and the callback, Finish and the final Unlock
        /// still run.
        /// </summary>
        private IEnumerator LoadTextureFromFileAndUnlock(string relativePath, string localPath, TextureRequest request, Action<Texture2D> callback)
        {
            Texture2D texture = null;
            WWW www = null;
            try
            {
                Uri u = new Uri(localPath);
                string uri = u.AbsoluteUri;
                www = new WWW(uri);
            }
            catch(Exception e)
            {
                if (logI) Debug.LogException(e);
            }

            if(www != null)
            {
                // The texture is read inside the using block, before the WWW is disposed.
                using (www)
                {
                    yield return www;
                    try
                    {
                        texture = www.texture;
                    }
                    catch (Exception e)
                    {
                        if (logI) Debug.LogException(e);
                    }
                }
                www = null;
            }

            try
            {
                if (callback != null) callback(texture);
                request.Finish(texture);
            }
            catch (Exception e)
            {
                if (logI) Debug.LogException(e);
            }
            finally
            {
                Unlock(relativePath);
            }
        }



        // ======= model helpers =======

        private static TVal GetTValue<TKey, TVal>(Dictionary<TKey, TVal> map, TKey key, TVal defaultValue)
        {
            TVal ret;
            if(map.TryGetValue(key, out ret))
            {
                return ret;
            }
            return defaultValue;
        }

        /// <summary>
        /// Returns the value stored for key; when the key is absent, it first creates the value
        /// with new TVal(), runs the optional init and stores it.
        /// </summary>
        private static TVal GetTValueOrNew<TKey, TVal>(Dictionary<TKey, TVal> map, TKey key, Action<TKey, TVal> init = null) where TVal : new()
        {
            TVal ret;
            if(!map.TryGetValue(key, out ret))
            {
                ret = new TVal();
                if (init != null) init(key, ret);
                map[key] = ret;
            }
            return ret;
        }


        /// <summary>
        /// Index entry for one cached file found at startup: its path under the cache directory,
        /// and the last sync time and size read from its meta file.
        /// </summary>
        private class WebCacheInfo
        {
            public string relativePath; // with '/'
            public long xSyncTime;
            public int xFileSize;

        }


        // ============ LIFE CYCLE ============

        private void Init()
        {
            string dir = WebCacheUtil.GetDir();
            BundleFileUtil.SetNoBackupFlagOnDirectory(dir);

            List<WebCacheInfo> webCaches = new List<WebCacheInfo>();
            CollectWebCachesRecursive(webCaches, dir, dir);

            // Sorts by newest sync time first, so the running total below keeps recent files and
            // deletes older ones.
            webCaches.Sort((WebCacheInfo a, WebCacheInfo b) =>
            {
                long dif = a.xSyncTime - b.xSyncTime;
                return dif > 0 ? -1 : (dif < 0 ? 1 : 0);
            });

            // Once the running total of sizes passes maxCacheDirSize, the current file and every
            // older one are deleted together with their meta and resume files; the total still
            // counts deleted sizes, so it never drops back under the limit. Example with the 128
            // MiB limit and sizes of 100, 20 and 10 MiB in that order: the totals are 100, 120 and
            // 130, so only the 10 MiB file is removed.
            long thresh = WebCacheUtil.maxCacheDirSize;
            long sum = 0;
            long sumD = 0;
            int numD = 0;
            for (int i = 0; i < webCaches.Count; i++)
            {
                sum += webCaches[i].xFileSize;
                if (sum > thresh)
                {
                    string dataPath = dir + webCaches[i].relativePath;
                    string metaPath = dataPath + WebCacheUtil.metaSuffix;
                    string resumePath = dataPath + WebCacheUtil.resumeSuffix;
                    BundleFileUtil.SafeDeleteFile(dataPath);
                    BundleFileUtil.SafeDeleteFile(resumePath);
                    BundleFileUtil.SafeDeleteFile(metaPath);
                    sumD += webCaches[i].xFileSize;
                    numD += 1;
                }
            }

            // Logs the number of entries and bytes kept, each as the total minus the deleted part.
            if (logV) Debug.LogFormat("{0} [dir] GC count: {1} - {2} = {3}, space: {4} - {5} = {6}", _logTag, webCaches.Count, numD, webCaches.Count - numD, sum, sumD, sum - sumD);
        }

        /// <summary>
        /// Walks dir and its subdirectories depth first and adds one WebCacheInfo for each readable
        /// meta file whose data file exists; broken pairs are deleted on the spot. Paths are
        /// normalized to '/' so the relative path is the data path minus the base directory prefix.
        /// </summary>
        private static void CollectWebCachesRecursive(List<WebCacheInfo> webCaches, string baseDir, string dir)
        {
            baseDir = baseDir.Replace('\\', '/');
            dir = dir.Replace('\\', '/');

            // for recursion
            string[] subDirs = System.IO.Directory.GetDirectories(dir);

            // collect..
            int basicLength = baseDir.Length;
            string[] metaPaths = System.IO.Directory.GetFiles(dir, "*" + WebCacheUtil.metaSuffix);
            for (int i = 0; i < metaPaths.Length; i++)
            {
                string metaPath = metaPaths[i].Replace('\\', '/');
                string dataPath = metaPath.Substring(0, metaPath.Length - WebCacheUtil.metaSuffix.Length);
                string dataTempPath = dataPath + WebCacheUtil.resumeSuffix;

                Dictionary<string, object> meta = WebCacheUtil.LoadMetaData(metaPath);
                // An unreadable meta file or a missing data file removes the data, resume and meta
                // files together.
                if(meta == null || !System.IO.File.Exists(dataPath))
                {
                    BundleFileUtil.SafeDeleteFile(dataPath);
                    BundleFileUtil.SafeDeleteFile(dataTempPath);
                    BundleFileUtil.SafeDeleteFile(metaPath);
                    continue;
                }

                // Missing keys default to 0, so such entries sort as oldest and count as zero
                // bytes.
                long syncTime = WebCacheUtil.GetValue(meta, WebCacheUtil.keySyncTime, (long)0);
                int fileSize = WebCacheUtil.GetValue(meta, WebCacheUtil.keyFileSize, 0);
                
                string relPath = dataPath.Substring(basicLength, dataPath.Length - basicLength); // with '/'
                webCaches.Add(new WebCacheInfo() { relativePath = relPath, xSyncTime = syncTime, xFileSize = fileSize });
            }

            // progress recursion
            for (int i = 0; i < subDirs.Length; i++)
            {
                CollectWebCachesRecursive(webCaches, baseDir, subDirs[i]);
            }
        }

        // ============ DOWNLOAD ============

        private static bool logV;
        /// <summary>
        /// Logging switches shared by all instances: logV, declared just above, is false and gates
        /// verbose traces, while logI gates error and exception logs.
        /// </summary>
        private static bool logI = true;

        // UNLOCKED -> DOWNLOADING or PENDING RETRY -> READY or UNREACHABLE -> UNLOCKED
        public class TextureRequest
        {
            private bool _isDone;
            private bool _isCanceled;
            private Texture2D _texture;

            public bool isDone { get { return _isDone; } }
            public bool isCanceled { get { return _isCanceled; } }
            public Texture2D texture { get { return _texture; } }

            /// <summary>
            /// Only sets a flag for the pending lock callback to check, so an already finished
            /// request keeps its texture.
            /// </summary>
            public void Cancel()
            {
                _isCanceled = true;
            }

            /// <summary>
            /// Called when the lock callback is done, with the loaded texture, or null on cancel or
            /// failure.
            /// </summary>
            public void Finish(Texture2D texture)
            {
                _isDone = true;
                _texture = texture;
            }
        }

        /// <summary>
        /// Invokes and then clears every queued callback; each call is guarded, so one throwing
        /// callback does not stop the rest. Each callback is expected to Unlock, which may remove
        /// the entry from _resLocks.
        /// </summary>
        private void CallDownloadCallbacks(ResourceLock info, string resultPath)
        {
            for (int i = 0; i < info.pendingCallbacks.Count; i++)
            {
                try
                {
                    info.pendingCallbacks[i](resultPath);
                }
                catch (Exception e)
                {
                    if (logI) Debug.LogException(e);
                }
            }
            info.pendingCallbacks.Clear();
        }

        /// <summary>
        /// Starts one download attempt: it marks the entry Downloading, counts the try, and picks
        /// the network check from allowMobile.
        /// </summary>
        private void Download(ResourceLock info)
        {
            if (logV) Debug.LogFormat("{0} {1} download request", _logTag, info.relativePath);
            info.resStatus = ResourceStatus.Downloading;
            info.downloadTryCount++;

            Func<bool> checker;
            if (info.allowMobile)
            {
                checker = CheckInternetMobile;
            }
            else
            {
                checker = CheckInternetLanOnly;
            }

            // The worker's completion decides the next state. Success makes the entry Ready and
            // releases queued callbacks with the local path. A failure with retries enabled parks
            // the entry as PendingRetry for Update and keeps the callbacks queued. Otherwise the
            // entry becomes Unreachable and the callbacks get null.
            new DownloadWorkerCached(info.relativePath, info.remoteUrl, info.localPath, 0, true, checker).Start(CommonUtil.CurrentTimeMillis(), (DownloadWorkerCached worker) =>
            {
                if (worker.Result.Success)
                {
                    info.resStatus = ResourceStatus.Ready;
                    CallDownloadCallbacks(info, info.localPath);
                }
                else if (info.retryPolicy.retryEnabled)
                {
                    info.resStatus = ResourceStatus.PendingRetry;
                    info.downloadFailedTime = CommonUtil.CurrentTimeMillis();
                }
                else
                {
                    info.resStatus = ResourceStatus.Unreachable;
                    CallDownloadCallbacks(info, null);
                }
            });
        }

        /// <summary>
        /// Adds a holder for relativePath and answers the callback now or later with the local path
        /// or null; the callback must call Unlock once. Only the first holder's allowMobile, URL
        /// and retry policy are used, and later holders share that download.
        /// </summary>
        private void Lock(bool allowMobile, string remoteUrl, string relativePath, RetryPolicy retryPolicy, Action<string> callback)
        {
            try
            {
                string localPath = WebCacheUtil.GetPath(relativePath);
                ResourceLock info = GetTValueOrNew(_resLocks, relativePath);

                if (logV) Debug.LogFormat("{0} {1} ++ {2} -> {3}", _logTag, relativePath, info.refCount, info.refCount + 1);
                info.refCount++;
                if (info.refCount == 1)
                {
                    info.allowMobile = allowMobile;
                    info.remoteUrl = remoteUrl;
                    info.relativePath = relativePath;
                    info.localPath = localPath;
                    info.retryPolicy = retryPolicy;
                    // Expiry is measured from the first Lock: with retryExpireMillis 10000 and the
                    // first Lock at time T, retries stop at T+10000 however many attempts have
                    // failed. Under the default policy this is T itself, but retries are disabled
                    // there.
                    info.downloadExpireTime = CommonUtil.CurrentTimeMillis() + info.retryPolicy.retryExpireMillis;
                    info.pendingCallbacks.Add(callback);
                    Download(info);
                }
                else
                {
                    // A later holder waits with the others while a download is running or pending
                    // retry, and gets the path or null at once when the outcome is already known.
                    switch (info.resStatus)
                    {
                        case ResourceStatus.Downloading:
                        case ResourceStatus.PendingRetry:
                            if (logV) Debug.LogFormat("{0} {1} await download", _logTag, relativePath);
                            info.pendingCallbacks.Add(callback);
                            break;

                        case ResourceStatus.Ready:
                            if (logV) Debug.LogFormat("{0} {1} access({2})", _logTag, relativePath, info.resStatus);
                            callback(localPath);
                            break;

                        case ResourceStatus.Unreachable:
                            if (logV) Debug.LogFormat("{0} {1} access({2})", _logTag, relativePath, info.resStatus);
                            callback(null);
                            break;

                        default:
                            Debug.LogErrorFormat("{0} {1} invalid status : {2}", _logTag, relativePath, info.resStatus);
                            callback(null);
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception answers the callback with null, so the caller is not left waiting.
                callback(null);
                Debug.LogException(e);
            }
        }

        /// <summary>
        /// Releases one holder; the last release sets the status to None and removes the entry, so
        /// the next Lock starts a new download attempt. A count already at zero is logged as an
        /// error and left unchanged.
        /// </summary>
        private void Unlock(string relativePath)
        {
            ResourceLock info = GetTValueOrNew(_resLocks, relativePath);
            if (logV) Debug.LogFormat("{0} {1} -- {2} -> {3}", _logTag, relativePath, info.refCount, info.refCount - 1);
            if (info.refCount <= 0)
            {
                Debug.LogErrorFormat("{0} {1} invalid refCount  : {2}", _logTag, relativePath, info.refCount);
                return;
            }
            info.refCount--;
            if (info.refCount == 0)
            {
                info.resStatus = ResourceStatus.None;
                _resLocks.Remove(relativePath);
            }
        }

        /// <summary>
        /// Drives retries each frame: a PendingRetry entry past its expiry becomes Unreachable and
        /// its callbacks get null; otherwise it is downloaded again once retryDelayMillis has
        /// passed since the last failure.
        /// </summary>
        private void Update()
        {
            if (_resLocks.Count > 0)
            {
                long currTick = CommonUtil.CurrentTimeMillis();
                _tempResourceNames.Clear();
                // Keys are copied first because callbacks run below can Unlock and remove entries,
                // which would break enumeration of the dictionary itself; removed keys are then
                // skipped by TryGetValue.
                _tempResourceNames.AddRange(_resLocks.Keys);
                for (int i = 0; i < _tempResourceNames.Count; i++)
                {
                    string k = _tempResourceNames[i];
                    ResourceLock v;
                    if(!_resLocks.TryGetValue(k, out v))
                    {
                        continue;
                    }

                    if (v.resStatus == ResourceStatus.PendingRetry)
                    {
                        // Expiry is checked before the delay: a failure at 3000 with
                        // retryDelayMillis 2000 retries on the first frame at or after 5000,
                        // unless expiry has come first.
                        if(currTick >= v.downloadExpireTime)
                        {
                            Debug.LogErrorFormat("{0} {1} download expired", _logTag, v.relativePath);
                            v.resStatus = ResourceStatus.Unreachable;
                            CallDownloadCallbacks(v, null);
                        }
                        else if (currTick >= v.downloadFailedTime + v.retryPolicy.retryDelayMillis)
                        {
                            if (logV) Debug.LogWarningFormat("{0} {1} download retrying.. {2}", _logTag, v.relativePath, v.downloadTryCount + 1);
                            Download(v);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Used when the resource may use metered data: any reachability other than NotReachable
        /// passes.
        /// </summary>
        private bool CheckInternetMobile()
        {
            switch (InternetReachabilityThreadSafeChecker.InternetReachability)
            {   
                case NetworkReachability.ReachableViaLocalAreaNetwork:
                    return true;
                case NetworkReachability.ReachableViaCarrierDataNetwork:
                    return true;
                case NetworkReachability.NotReachable:
                    return false;
                default:
                    return true;
            }
        }


        /// <summary>
        /// Used for LAN-only resources: carrier data and no connection fail, while local area
        /// network and unlisted values pass.
        /// </summary>
        private bool CheckInternetLanOnly()
        {
            switch (InternetReachabilityThreadSafeChecker.InternetReachability)
            {
                case NetworkReachability.ReachableViaLocalAreaNetwork:
                    return true;
                case NetworkReachability.ReachableViaCarrierDataNetwork:
                    return false;
                case NetworkReachability.NotReachable:
                    return false;
                default:
                    return true;
            }
        }
    }
}
