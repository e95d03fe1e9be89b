/*
 * Keeps a Unity game's asset bundles on disk in step with a server list and hands out
 * reference-counted access to them. StartManager runs a coroutine that works in a fixed order: it
 * reconciles a locally saved record of downloaded bundles (storedList) with the server's
 * compressed list.json, deletes local files whose size or hashes changed, then reads the manifest
 * bundle once to fill the variant cache and the dependency table. Lock and Unlock count owners per
 * bundle, load the file on the first lock and, when the count returns to zero, keep the bundle
 * loaded as a cache that CollectCaches later unloads oldest first. The Stack methods fill a
 * dictionary of bundles to fetch, which Download passes to a downloader; these, CollectCaches and
 * the lock lookups need a successful StartManager first, and StartManager and Download may not
 * overlap. The static asset and scene methods try BundleTable first and fall back to the
 * singleton.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Threading;
using JsonFx.Json;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

public class BundleManager : MonoBehaviour {
    /// <summary>
    /// Single instance, created lazily by Instance and cleared by DestroyExplicit.
    /// </summary>
    static BundleManager _instance;
    const string _logTag = "[BundleManager]";

    /// <summary>
    /// Settings given to the latest StartManager; null until the first call, so CheckInternet then
    /// treats the device as wifi-only.
    /// </summary>
    AssetBundles.Settings _settings;
    /// <summary>
    /// Outcome of the latest StartManager; Result.Success gates downloads, download planning, cache
    /// collection and most lookups.
    /// </summary>
    AssetBundles.ResultInfo<BundleManager> _result;
    /// <summary>
    /// Name of the manifest bundle, taken from the platform name in Init; it maps to itself in the
    /// variant cache and is skipped when dependencies are built.
    /// </summary>
    string _manifestAssetName;
    AssetBundleManifest _assetBundleManifest;
    /// <summary>
    /// Stored bundle name to its dependencies, already remapped to the chosen variants. Only
    /// bundles with at least one dependency get an entry, so a missing key means none. Filled while
    /// the manifest is loaded during startup.
    /// </summary>
    Dictionary<string, string[]> _dependencies = new Dictionary<string, string[]>();
    /// <summary>
    /// Pure bundle name (text before the first '.') to every variant the server lists, e.g. "ui" to
    /// "ui.hd" and "ui.sd". For bundles kept from an earlier download, the group holds the stored
    /// record rather than the server's copy.
    /// </summary>
    Dictionary<string, AssetBundleVariants> _bundleVariants = new Dictionary<string, AssetBundleVariants>();
    /// <summary>
    /// Cache of RemapVariantName answers, keyed by the name that was asked for.
    /// </summary>
    Dictionary<string, string> _bundleToVariant = new Dictionary<string, string>();
    /// <summary>
    /// Local record of bundles, keyed by full bundle name, loaded from and saved to
    /// DownloadedBundleListCache with the settings' crypto key. Its entries carry the downloaded
    /// flag that lock access and download planning read.
    /// </summary>
    Dictionary<string, AssetBundles.RemoteBundleInfo> storedList = new Dictionary<string, AssetBundles.RemoteBundleInfo>();
    /// <summary>
    /// Set through SetDownloadedBundleListCacheDirty; the completion callbacks of StartManager and
    /// Download save storedList while it is true and clear it only when the save succeeds.
    /// </summary>
    bool _isDownloadedBundleListCacheDirty = false;

    /// <summary>
    /// Method that started the running exclusive job, StartManager or Download. While non-null, a
    /// second job throws; only the wrapped completion callbacks set it back to null, so the next
    /// exclusive job can start only after that callback has run.
    /// </summary>
    MethodBase _exclusiveWorkMethod = null;

    public static BundleManager Instance {
        get {
            // Outside play mode no object is created, so the getter returns null when none exists
            // yet.
            if (_instance == null && Application.isPlaying) {
                var go = new GameObject("~BundleManager");
                _instance = go.AddComponent<BundleManager>();
                _instance.Init();
            }
            return _instance;
        }
    }

    public static bool HasInstance { get { return _instance != null; } }

    /// <summary>
    /// Runs inside AddComponent, before Init, so the manager survives scene changes from the moment
    /// it exists.
    /// </summary>
    void Awake() {
        DontDestroyOnLoad(gameObject);
    }

    public static void DestroyExplicit() {
        if (_instance) {
            // ForceClear reads _settings, so bundles are force-unloaded only after a successful
            // start; otherwise only the GameObject is destroyed. The next Instance access in play
            // mode builds a fresh manager.
            if (_instance.Result.Success) {
                _instance.ForceClear();
            }

            Destroy(_instance.gameObject);
            _instance = null;
        }
    }

    static bool _suppressLogs = false;
    public static bool SuppressLogs { get { return _suppressLogs; } }

    /// <summary>
    /// Static initializers run in declaration order, so both flags copy _suppressLogs after it is
    /// set; _logV gates progress logs and _logI gates warnings and errors.
    /// </summary>
    static bool _logV = !_suppressLogs;
    static bool _logI = !_suppressLogs;

    public AssetBundles.ResultInfo<BundleManager> Result { get { return _result; } }

    public AssetBundles.Settings Settings { get { return _settings; } }

    void Init() {
        MainThreadUtil.Instance.IsMainThread(Thread.CurrentThread);
        _manifestAssetName = BundleManagerUtility.GetPlatformName();
        _result = new AssetBundles.ResultInfo<BundleManager>(this, _logTag);
    }

    /// <summary>
    /// Passed to every downloader as the connectivity check. LAN counts as reachable, carrier data
    /// only when downloadOverLanOnly is off, and any other reachability value as reachable.
    /// Example: with no settings yet and only carrier data, the result is false.
    /// </summary>
    bool CheckInternet() {
        bool forWifiOnly = _settings == null || _settings.downloadOverLanOnly;
        switch (InternetReachabilityThreadSafeChecker.InternetReachability) {
        case NetworkReachability.ReachableViaLocalAreaNetwork:
            return true;
        case NetworkReachability.ReachableViaCarrierDataNetwork:
            return !forWifiOnly;
        case NetworkReachability.NotReachable:
            return false;
        default:
            return true;
        }
    }

    /// <summary>
    /// Cuts at the first '.': "ui.hd" gives "ui" and "a/b.c.d" gives "a/b". A name with no '.' or
    /// starting with '.' comes back unchanged.
    /// </summary>
    public static string GetPureBundleName(string bundleName) {
        int pivot = bundleName.IndexOf('.');
        if (pivot > 0) {
            bundleName = bundleName.Substring(0, pivot);
        }
        return bundleName;
    }

    /// <summary>
    /// Returns null both for a bundle without dependencies and for an unknown name.
    /// </summary>
    public string[] GetDependencies(string name) {
        string[] deps = null;
        _dependencies.TryGetValue(name, out deps);
        return deps;
    }

    /// <summary>
    /// Maps a stored bundle name to the variant chosen among all bundles sharing its pure name.
    /// Cached answers come from _bundleToVariant; a new answer needs the manifest, which is held
    /// only during StartManager. Returns null for empty or unknown names and, while no manifest is
    /// held, for any uncached name but the manifest itself.
    /// </summary>
    public string RemapVariantName(string bundleName) {
        if (string.IsNullOrEmpty(bundleName)) {
            if (_logI) Debug.LogErrorFormat("{0} Asset bundle name is null or empty: {1}", _logTag, bundleName);
            return null;
        }

        // Only names in storedList are remapped, so a name the server no longer lists, or any name
        // before startup, gives null.
        if (!storedList.ContainsKey(bundleName)) {
            if (_logI) Debug.LogErrorFormat("{0} Unknown asset bundle name: {1}", _logTag, bundleName);
            return null;
        }

        string bundleNameWithVariant;
        if (this._bundleToVariant.TryGetValue(bundleName, out bundleNameWithVariant)) {
            return bundleNameWithVariant;
        }

        if (_assetBundleManifest == null) {
            if (bundleName == _manifestAssetName) {
                return bundleName;
            }

            if (_logI) Debug.LogErrorFormat("{0} Trying to access AssetBundleManifest before dowanload it", _logTag);
            return null;
        }

        // Lists only bundles built with a variant, each as "pure.variant", so split[0] is the pure
        // name and split[1] the variant.
        var allBundlesWithVariant = _assetBundleManifest.GetAllAssetBundlesWithVariant();
        string pureBundleName = GetPureBundleName(bundleName);
        int bestFitVariantRank = int.MaxValue;
        int bestFitIndex = -1;
        for (var i = 0; i < allBundlesWithVariant.Length; i++) {
            string[] split = allBundlesWithVariant[i].Split('.');
            string currentBundle = split[0];
            string currentVariant = split[1];

            if (currentBundle != pureBundleName) {
                continue;
            }

            // Rank is the position in settings.activeVariants and lower wins; a variant not in
            // that list ranks int.MaxValue - 1, after any listed one. Example: activeVariants
            // {"hd","sd"} with "ui.sd" and "ui.hd" in the manifest gives ranks 1 and 0, so asking
            // for either name returns "ui.hd".
            int variantRank = Array.IndexOf(_settings.activeVariants, currentVariant);
            if (variantRank == -1) {
                variantRank = int.MaxValue - 1;
            }

            if (variantRank < bestFitVariantRank) {
                bestFitVariantRank = variantRank;
                bestFitIndex = i;
            }
        }

        // Reached only when some variant shares the pure name but none is active; the first such
        // variant in manifest order is kept, since later ones tie and the comparison is strict.
        if (bestFitVariantRank == int.MaxValue - 1 && _logI) {
            Debug.LogWarningFormat("{0} Ambigious asset bundle variant chosen because there was no matching active variant: {1}",
                _logTag, allBundlesWithVariant[bestFitIndex]);
        }

        // A bundle with no variant in the manifest maps to itself.
        if (bestFitIndex != -1) {
            bundleNameWithVariant = allBundlesWithVariant[bestFitIndex];
        } else {
            bundleNameWithVariant = bundleName;
        }

        // Cached under the name asked for, so later calls get this answer even after the manifest
        // reference is dropped.
        _bundleToVariant[bundleName] = bundleNameWithVariant;
        return bundleNameWithVariant;
    }

    /// <summary>
    /// Public so download code can mark storedList changed; the save happens in the next completion
    /// callback of StartManager or Download.
    /// </summary>
    public void SetDownloadedBundleListCacheDirty(bool dirty) {
        _isDownloadedBundleListCacheDirty = dirty;
    }

    /// <summary>
    /// Starts the startup coroutine and returns at once; the callback runs after success or after
    /// the first error. Throws while another StartManager or Download is running. The settings stay
    /// in use for later Lock, Unload, Download and CollectCaches calls.
    /// </summary>
    public void StartManager(AssetBundles.Settings settings, Action<BundleManager> callback) {
        if (_exclusiveWorkMethod != null) {
            throw new Exception(
                string.Format("Can not start another exclusive work before finish: {0}.{1}",
                    _exclusiveWorkMethod.DeclaringType.Name, _exclusiveWorkMethod.Name));
        }

        _exclusiveWorkMethod = MethodBase.GetCurrentMethod();

        _result.Reset();
        _settings = settings;
        SetDownloadedBundleListCacheDirty(false);
        StartCoroutine(_StartManager(callback));
    }

    /// <summary>
    /// Loads storedList, downloads and parses list.json, reconciles local files, clears stale
    /// resumable downloads, creates lock entries, checks disk space, fetches and reads the
    /// manifest, then builds the variant and dependency tables. Each failure reports through
    /// Result.OnError with the wrapped callback and ends the coroutine.
    /// </summary>
    IEnumerator _StartManager(Action<BundleManager> userCallback) {
        // Every exit goes through this wrapper: outside play mode it does nothing; otherwise it
        // saves storedList if marked dirty, frees the exclusive slot, then calls the user's
        // callback.
        Action<BundleManager> callback = delegate (BundleManager manager) {
            if (!Application.isPlaying) return;

            if (_isDownloadedBundleListCacheDirty) {
                if (AssetBundles.DownloadedBundleListCache.Save(storedList, _settings.cryptoKey128)) {
                    SetDownloadedBundleListCacheDirty(false);
                }
            }

            _exclusiveWorkMethod = null;

            if (userCallback != null) {
                userCallback(manager);
            }
        };

        _settings.Fix();

        // Check simulation
        if (AssetBundles.SimulateAssetBundlesChecker.Simulate) {
            Result.OnSuccess(callback);
            yield break;
        }

        if (_logV) Debug.LogFormat("{0} Importing storedList..", _logTag);

        // Uses the saved record when it loads; otherwise rebuilds it by scanning the real bundle
        // directory and saves the result.
        if (AssetBundles.DownloadedBundleListCache.Load(storedList, _settings.cryptoKey128)) {
            if (_logV) Debug.LogFormat("{0} ... from DownloadedBundleListCache", _logTag);
        } else {
            storedList.Clear();
            var baseDir = AssetBundles.BundleFileUtil.GetRealBundleDir();
            yield return AssetBundles.DownloadedBundleListCache.CollectDownloadedBundleInfos(storedList, _settings.cryptoKey128, baseDir, baseDir, 0f, 1f);
            if (AssetBundles.DownloadedBundleListCache.Save(storedList, _settings.cryptoKey128)) {
                SetDownloadedBundleListCacheDirty(false);
            }
        }

        bool gotRemoteList = false;

        // Collect latest asset list from server
        if (_logV) Debug.LogFormat("{0} Importing remoteList..", _logTag);
        var remoteList = new Dictionary<string, AssetBundles.RemoteBundleInfo>();

        string revUrl = _settings.baseDownloadingURL;
        // The last two separators mark the revision folder and the repository root. Example: for
        // "root/repo/rev7/" the last '/' is the trailing one and the one before precedes "rev7",
        // so repoUrl is "root/repo/".
        int slash1 = revUrl.LastIndexOfAny(new char[] { '/', ':' });
        int slash2 = revUrl.LastIndexOfAny(new char[] { '/', ':' }, slash1 - 1);
        string repoUrl = revUrl.Substring(0, slash2 + 1);
        if (_logV) Debug.LogFormat("{0} base url: {1}", _logTag, revUrl);

        // The list is fetched as "list.json" plus the zip2 suffix into the real bundle directory
        // and decompressed from there.
        string listUrl = string.Format("{0}{1}{2}", revUrl, "list.json", AssetBundles.BundleFileUtil.zip2Suffix);
        var listFilePath = string.Format("{0}{1}{2}", AssetBundles.BundleFileUtil.GetRealBundleDir(), "list.json", AssetBundles.BundleFileUtil.zip2Suffix);

        {
            AssetBundles.ResultInfo<AssetBundles.DownloadWorker> downloadResult = null;

            // DownloadMeta reports through a callback; the loop below yields one frame at a time
            // until that callback has stored a result.
            DownloadMeta("list.json", listUrl, listFilePath, delegate (AssetBundles.DownloadWorker worker) {
                downloadResult = worker.Result;
            });
            while (downloadResult == null) {
                yield return null;
            }

            if (!downloadResult.Success) {
                if (_logI) Debug.LogErrorFormat("{0} ! download list.json: {1}", _logTag, downloadResult.Exception.GetType().Name);
                Result.OnError(callback, downloadResult.Exception);
                yield break;
            }
        }

        string jsonText;
        // Read file and decompress.
        try {
            byte[] fileBytes = System.IO.File.ReadAllBytes(listFilePath);
            byte[] result;
            // The decompressor follows settings.useLzmaZip2: LZMA when true, LZ4 otherwise. Any
            // read or decompression error ends startup with that exception.
            if(_settings.useLzmaZip2){
                result = LzmaUtil.Do(fileBytes, false, 0);
            }
            else{
                result = LZ4Util.Do(fileBytes, false);
            }            
            jsonText = Encoding.UTF8.GetString(result); 
        } catch (Exception ex) {
            Result.OnError(callback, ex);
            yield break;
        }

        if (string.IsNullOrEmpty(jsonText)) {
            string emptyErr = string.Format("{0} list.json is empty: {1}", _logTag, listUrl);
            if (_logI) Debug.LogError(emptyErr);
            Result.OnError(callback, new Exception(emptyErr));
            yield break;
        }
        try {
            if (_logV) Debug.LogFormat("{0} importing {1}", _logTag, listUrl);

            // The JSON must be an object with a "bundles" array of objects holding name, af_hash,
            // tt_hash, md_hash, size and downSize; a missing key or wrong shape throws and the
            // catch below ends startup. Only "ref" is optional.
            var readed = JsonReader.Deserialize(jsonText) as Dictionary<string, object>;
            gotRemoteList = true;
            var bundleList = readed["bundles"] as IList;

            var bundleCount = bundleList.Count;
            string[] remoteBundleNames = new string[bundleCount];
            for (int i = 0; i < bundleCount; ++i) {
                var bundleInfo = bundleList[i] as Dictionary<string, object>;
                string key = bundleInfo["name"] as string;
                string af_hash = bundleInfo["af_hash"] as string;
                string tt_hash = bundleInfo["tt_hash"] as string;
                string md_hash = bundleInfo["md_hash"] as string;
                int size = Convert.ToInt32(bundleInfo["size"]);
                int downSize = Convert.ToInt32(bundleInfo["downSize"]);

                string refStr = null;
                if (bundleInfo.ContainsKey("ref")) {
                    refStr = bundleInfo["ref"] as string;
                }

                string url;
                // Without "ref" the bundle lives under the current revision; with it, under
                // another folder of the repository. Example: ref "rev5" and key "ui.hd" give
                // repoUrl + "rev5/ui.hd".
                if (string.IsNullOrEmpty(refStr)) {
                    url = revUrl + key;
                } else {
                    url = repoUrl + refStr + "/" + key;
                }
                var ari = new AssetBundles.RemoteBundleInfo {
                    bundleName = key,
                    originalSize = size,
                    compressedSize = downSize,
                    url = url,
                    af_hash = af_hash,
                    tt_hash = tt_hash,
                    md_hash = md_hash,
                    downloaded = false,
                };
                remoteBundleNames[i] = key;
                remoteList[key] = ari;

                // 1. build AssetBundleVariants
                string pureBundleName = GetPureBundleName(key);
                AssetBundleVariants variantsList;
                // Groups every listed bundle under its pure name, creating the group the first
                // time it is seen.
                if (!this._bundleVariants.TryGetValue(pureBundleName, out variantsList)) {
                    variantsList = new AssetBundleVariants(pureBundleName);
                    this._bundleVariants.Add(pureBundleName, variantsList);
                }
                variantsList.variantsStats[key] = ari;
            }
        } catch (Exception ex) {
            Result.OnError(callback, ex);
            yield break;
        }

        // Sum of originalSize over bundles new to storedList, compared with free space when
        // checkDiskSpaceOnStart is set.
        long requiredSpace = 0L;

        // 2. update storedList
        try {
            bool storedListChanged = false;
            if (!gotRemoteList) {
                if (_logV) Debug.LogFormat("{0}Using local bundles..", _logTag);
            } else {
                if (_logV) Debug.LogFormat("{0} Removing bundles..", _logTag);
                var baseDir = AssetBundles.BundleFileUtil.GetRealBundleDir();
                var removeList = new List<string>();
                string rootPath = System.IO.Path.GetFullPath(baseDir);
                foreach (var kv in storedList) {
                    var key = kv.Key;
                    var value = kv.Value;

                    AssetBundles.RemoteBundleInfo remoteItem;
                    bool exists = true;
                    // A stored bundle is kept only if the server still lists it with the same
                    // originalSize and all three hashes; the first mismatch is logged and the
                    // remaining checks skipped.
                    if (remoteList.TryGetValue(key, out remoteItem)) {
                        if (exists && remoteItem.originalSize != value.originalSize) {
                            exists = false;
                            if (_logI) Debug.LogWarningFormat("{0} ! size: '{1}' {2}/{3}", _logTag, key, value.originalSize, remoteItem.originalSize);
                        }
                        if (exists && remoteItem.af_hash != value.af_hash) {
                            exists = false;
                            if (_logI) Debug.LogWarningFormat("{0} ! af_hash: '{1}' {2}/{3}", _logTag, key, value.af_hash, remoteItem.af_hash);
                        }
                        if (exists && remoteItem.tt_hash != value.tt_hash) {
                            exists = false;
                            if (_logI) Debug.LogWarningFormat("{0} ! tt_hash: '{1}' {2}/{3}", _logTag, key, value.tt_hash, remoteItem.tt_hash);
                        }
                        if (exists && remoteItem.md_hash != value.md_hash) {
                            exists = false;
                            if (_logI) Debug.LogWarningFormat("{0} ! md_hash: '{1}' {2}/{3}", _logTag, key, value.md_hash, remoteItem.md_hash);
                        }
                    } else {
                        exists = false;
                        if (_logI) Debug.LogWarningFormat("{0} ! obsolete: {1}", _logTag, key);
                    }

                    // A dropped bundle loses its file and its hash file, and its name goes to
                    // removeList because storedList cannot change while it is being enumerated.
                    if (!exists) {
                        storedListChanged = true;
                        string path = baseDir + key;
                        string md5Path = path + AssetBundles.BundleFileUtil.hashSuffix;
                        var tailDir = System.IO.Directory.GetParent(path);
                        AssetBundles.BundleFileUtil.SafeDeleteFile(md5Path);
                        AssetBundles.BundleFileUtil.SafeDeleteFile(path);
                        removeList.Add(key);
                        if (_logI) Debug.LogWarningFormat("{0} (-) {1}", _logTag, key);

                        // Deletes parent folders upward while they are empty, stopping at the
                        // first folder holding any file or subfolder, or at the bundle root.
                        // Example: after removing "root/a/b/x", with "root/a/b" now empty and
                        // "root/a" holding another file, only "root/a/b" is deleted.
                        string tailPath = System.IO.Path.GetFullPath(tailDir.ToString());
                        while (tailPath.Length > rootPath.Length) {
                            var dirs = System.IO.Directory.GetDirectories(tailDir.ToString());
                            if (dirs.Length == 0) {
                                var files = System.IO.Directory.GetFiles(tailDir.ToString());
                                if (files.Length == 0) {
                                    System.IO.Directory.Delete(tailDir.ToString());
                                    if (_logI) Debug.LogWarningFormat("{0} (-) {1}", _logTag, tailPath.Substring(rootPath.Length));                                    
                                    tailDir = System.IO.Directory.GetParent(tailDir.ToString());
                                    tailPath = System.IO.Path.GetFullPath(tailDir.ToString());
                                } else {
                                    break;
                                }
                            } else {
                                break;
                            }
                        }
                    } else {
                        // A kept record takes the server's current url and download size but keeps
                        // its own downloaded flag, and replaces the server copy in the variant
                        // group so both maps share one object.
                        value.url = remoteItem.url;
                        value.compressedSize = remoteItem.compressedSize;

                        string pureBundleName = GetPureBundleName(key);
                        _bundleVariants[pureBundleName].variantsStats[key] = value;
                    }
                }

                foreach (var key in removeList) {
                    storedList.Remove(key);
                }

                // compare and put records
                if (_logV) Debug.LogFormat("{0} Organizing bundles..", _logTag);

                // Names new to storedList are added and counted toward requiredSpace; a name
                // dropped above for a changed size or hash comes back here as a fresh record that
                // is not downloaded.
                foreach (var kv in remoteList) {
                    var key = kv.Key;
                    var remoteItem = kv.Value;
                    if (!storedList.ContainsKey(key)) {
                        storedListChanged = true;
                        // New entries are the same objects held in _bundleVariants, so a change
                        // made through one map shows in the other.
                        storedList[key] = remoteItem;
                        requiredSpace += remoteItem.originalSize;
                    }
                }
            }

            // Saved right away only when something changed; a failed save leaves the dirty flag as
            // it was.
            if (storedListChanged) {
                if (AssetBundles.DownloadedBundleListCache.Save(storedList, _settings.cryptoKey128)) {
                    SetDownloadedBundleListCacheDirty(false);
                }
            }
        } catch (Exception ex) {
            Result.OnError(callback, ex);
            yield break;
        }

        // Check resumable
        try {
            string tempBundleDir = AssetBundles.BundleFileUtil.GetTempBundleDir();
            // Each interrupted download is a temp file plus a mark file with the resume suffix
            // whose first line is the bundle name. The temp file's name begins with the two hashes
            // joined by '-', e.g. "ab12-cd34" gives af_hash "ab12" and md_hash "cd34".
            var markFilePaths = System.IO.Directory.GetFiles(tempBundleDir, "*" + AssetBundles.BundleFileUtil.resumeSuffix);
            foreach (var markFilePath in markFilePaths) {
                // Backslashes become '/' so the file name can be found after the last '/'; the
                // temp file path is the mark path minus the suffix.
                string markPath = markFilePath.Replace("\\", "/");
                string bundleTempFilePath = markPath.Substring(0, markPath.Length - AssetBundles.BundleFileUtil.resumeSuffix.Length);
                try {
                    var markLines = System.IO.File.ReadAllLines(markPath);
                    string bundleName = markLines[0];
                    bool resumable = true;
                    if (!System.IO.File.Exists(bundleTempFilePath)) {
                        resumable = false;
                        if (_logI) Debug.LogWarningFormat("{0} Invalid resumable: '{1}'", _logTag, bundleName);
                    } else {
                        // Check af_hash md_hash
                        int index = bundleTempFilePath.LastIndexOf('/');
                        string bundleTempFileName = bundleTempFilePath.Substring(index + 1);
                        string[] parts = bundleTempFileName.Split('-');
                        string resumableAfHash = parts[0];
                        string resumableMdHash = parts[1];
                        if (AssetBundles.BundleFileUtil.traceResumable) {
                            if (_logV) Debug.LogFormat("{0} af_hash for resumable '{1}' = {2}", _logTag, bundleName, resumableAfHash);
                            if (_logV) Debug.LogFormat("{0} md_hash for resumable '{1}' = {2}", _logTag, bundleName, resumableMdHash);
                        }
                        AssetBundles.RemoteBundleInfo ari;
                        // Kept only if storedList still has the bundle with both hashes equal;
                        // otherwise both files are deleted. A mark file that is empty or
                        // unreadable, or a temp name without '-', throws and is deleted the same
                        // way.
                        resumable = storedList.TryGetValue(bundleName, out ari) && ari.af_hash == resumableAfHash && ari.md_hash == resumableMdHash;
                        if (!resumable && _logI) Debug.LogWarningFormat("{0} Obsolete resumable: '{1}'", _logTag, bundleName);
                    }

                    if (!resumable) {
                        AssetBundles.BundleFileUtil.SafeDeleteFile(bundleTempFilePath);
                        AssetBundles.BundleFileUtil.SafeDeleteFile(markPath);
                    }
                } catch (Exception) {
                    AssetBundles.BundleFileUtil.SafeDeleteFile(bundleTempFilePath);
                    AssetBundles.BundleFileUtil.SafeDeleteFile(markPath);
                    continue;
                }
            }
        } catch (Exception ex) {
            Result.OnError(callback, ex);
            yield break;
        }

        // Every stored bundle gets a lock entry; Lock and Unlock on a name without one log "No
        // such asset bundle".
        foreach (var key in storedList.Keys) {
            NewBundleLockInfo(key);
        }

        if (_settings.checkDiskSpaceOnStart) {
            var freeSpace = AssetBundles.BundleFileUtil.GetFreeSpace(_settings.allowExternalStorage);
            if (freeSpace.Value < requiredSpace) {
                Result.OnError(callback, new AssetBundles.InsufficientDiskSpaceException(requiredSpace, freeSpace.Value, freeSpace.Key, AssetBundles.BundleFileUtil.NegateFreeSpace));
                yield break;
            }
        }

        // Lets RemapVariantName answer for the manifest from its cache, before and after the
        // manifest asset is held.
        _bundleToVariant[_manifestAssetName] = _manifestAssetName;

        if (!storedList.ContainsKey(_manifestAssetName)) {
            string err = string.Format("{0} No manifest bundle found", _logTag);
            if (_logI) Debug.LogError(err);
            var exception = new Exception(err);
            Result.OnError(callback, exception);
            yield break;
        }

        {
            var info = storedList[_manifestAssetName];

            // The manifest bundle alone is downloaded, with one thread, when its record is not
            // marked downloaded; all other bundles are left for Download.
            if (!info.downloaded) {
                var url = info.url + AssetBundles.BundleFileUtil.zip2Suffix;

                if (_logV) Debug.LogFormat("{0} '{1}' from '{2}'", _logTag, info.bundleName, url);

                AssetBundles.ResultInfo<AssetBundles.BundleDownloader> downloadResult = null;
                var downloadBundles = new List<AssetBundles.RemoteBundleInfo>();
                downloadBundles.Add(info);
                new AssetBundles.BundleDownloader(_manifestAssetName, downloadBundles, 1, _settings.useLzmaZip2, CheckInternet, _settings.cryptoKey128)
                    .Start(delegate (AssetBundles.BundleDownloader downloader) {
                        downloadResult = downloader.Result;
                    });

                while (downloadResult == null) {
                    yield return null;
                }

                if (!downloadResult.Success) {
                    if (_logI) Debug.LogErrorFormat("{0} △ Error while download AssetBundleManifest", _logTag);
                    Result.OnError(callback, downloadResult.Exception);
                    yield break;
                }
            }

            // Lock goes through _IncrementEx, which loads the file and refuses a bundle not marked
            // downloaded; the manifest asset is then read asynchronously.
            var ab = Lock(_manifestAssetName, this);
            if (ab != null) {
                var request = ab.LoadAssetAsync<AssetBundleManifest>("AssetBundleManifest");
                yield return request;
                this._assetBundleManifest = request.asset as AssetBundleManifest;
            }
            // Without the manifest asset the lock taken above is given back before failing; when
            // Lock itself failed there is nothing to give back.
            if (_assetBundleManifest == null) {
                if (ab != null) Unlock(_manifestAssetName, this);
                string err = string.Format("{0} No AssetBundleManifest in the manifest bundle", _logTag);
                if (_logI) Debug.LogError(err);
                Result.OnError(callback, new Exception(err));
                yield break;
            }
        }

        foreach (var kv in storedList) {
            var key = kv.Key;
            var value = kv.Value;

            if (this._manifestAssetName == key) {
                continue;
            }

            // Remaps every stored bundle while the manifest is loaded, so each answer lands in
            // _bundleToVariant. Once _assetBundleManifest is cleared below, RemapVariantName can
            // only answer from that cache, except for the manifest's own name.
            this.RemapVariantName(key);
            // GetAllDependencies lists indirect dependencies too, so each entry holds the bundle's
            // whole dependency tree, remapped to the chosen variants.
            string[] deps = _assetBundleManifest.GetAllDependencies(key);
            if (deps.Length > 0) {
                for (int i = 0; i < deps.Length; i++) {
                    deps[i] = RemapVariantName(deps[i]);
                }

                _dependencies[key] = deps;
            }
        }

        // Unlocking leaves the manifest bundle loaded as a cache until CollectCaches or Unload;
        // only the manifest reference is dropped, after which remapping relies on the cache.
        Unlock(_manifestAssetName, this);
        _assetBundleManifest = null;

        Result.OnSuccess(callback);
    }

    /// <summary>
    /// Adds one user lock for meta, or for the manager when meta is null, loading the bundle and
    /// dependent-locking its dependencies on the first user lock. Returns the bundle the entry
    /// holds afterwards, null when none is loaded; each successful Lock needs a matching Unlock
    /// with the same meta.
    /// </summary>
    public AssetBundle Lock(string bundleName, object meta = null) {
        bundleName = RemapVariantName(bundleName);

        BundleLockInfo info;
        if (!string.IsNullOrEmpty(bundleName) && _bundleLockMap.TryGetValue(bundleName, out info)) {
            _IncrementEx(info, meta, 1, true, AssetBundles.CommonUtil.CurrentTimeMillis());
            return info.assetBundle;
        }

        if (_logI) Debug.LogErrorFormat("{0} Lock '{1}': No such asset bundle", _logTag, bundleName);
        return null;
    }

    /// <summary>
    /// Removes one lock held by meta; an Unlock beyond that owner's count is refused with an error.
    /// The last release keeps the bundle loaded as a cache.
    /// </summary>
    public void Unlock(string bundleName, object meta = null) {
        bundleName = RemapVariantName(bundleName);

        BundleLockInfo info;
        if (!string.IsNullOrEmpty(bundleName) && _bundleLockMap.TryGetValue(bundleName, out info)) {
            _IncrementEx(info, meta, -1, true, AssetBundles.CommonUtil.CurrentTimeMillis());
        } else {
            if (_logI) Debug.LogErrorFormat("{0} Unlock '{1}': No such asset bundle", _logTag, bundleName);
        }
    }

    /// <summary>
    /// Counts only user locks, not locks held by bundles that depend on this one.
    /// </summary>
    public int GetLockCount(string bundleName) {
        bundleName = RemapVariantName(bundleName);

        BundleLockInfo info;
        if (!string.IsNullOrEmpty(bundleName) && _bundleLockMap.TryGetValue(bundleName, out info)) {
            return info.usrRefCount[0];
        }

        if (_logI) Debug.LogErrorFormat("{0} GetLockCount '{1}': No such asset bundle", _logTag, bundleName);
        return 0;
    }

    public AssetBundle Cache(string bundleName) {
        return Cache(bundleName, null);
    }

    /// <summary>
    /// Loads the bundle and its dependencies if needed and leaves them as unreferenced caches with
    /// a fresh access time. Example: for A depending on B with neither loaded, A and B both load
    /// and then both become caches.
    /// </summary>
    public AssetBundle Cache(string bundleName, object meta) {
        bundleName = RemapVariantName(bundleName);

        BundleLockInfo info;
        if (!string.IsNullOrEmpty(bundleName) && _bundleLockMap.TryGetValue(bundleName, out info)) {
            _Cache(info, meta, true, AssetBundles.CommonUtil.CurrentTimeMillis());
            return info.assetBundle;
        }

        if (_logI) Debug.LogWarningFormat("{0} Cache '{1}': No such asset bundle", _logTag, bundleName);
        return null;
    }

    public void Unload(string bundleName) {
        Unload(bundleName, _settings.cachesUnloadAllLoadedObjects);
    }

    /// <summary>
    /// A bundle that is still locked or not loaded is left untouched without a message; the warning
    /// covers only unknown names.
    /// </summary>
    public void Unload(string bundleName, bool unloadAllLoadedObjects) {
        bundleName = RemapVariantName(bundleName);

        BundleLockInfo info;
        if (!string.IsNullOrEmpty(bundleName) && _bundleLockMap.TryGetValue(bundleName, out info)) {
            _Unload(info, unloadAllLoadedObjects);
        } else {
            if (_logI) Debug.LogWarningFormat("{0} Unload '{1}': No such asset bundle", _logTag, bundleName);
        }
    }

    /// <summary>
    /// A minimum and maximum of zero unload every cache whenever at least one exists.
    /// </summary>
    public void CollectAllCaches() {
        CollectCaches(0, 0);
    }

    public int CollectCaches() {
        return CollectCaches(_settings.numCachesMin, _settings.numCachesMax);
    }

    /// <summary>
    /// Nothing happens until caches exceed numCachesMax; then caches are unloaded oldest first
    /// until numCachesMin remain, plus any tied with the last one's time. Returns how many were
    /// unloaded. Example: 5 caches, min 2, max 3: 5 &gt; 3, so the 3 oldest go and 2 remain.
    /// </summary>
    public int CollectCaches(int numCachesMin, int numCachesMax) {
        if (!Result.Success) {
            if (_logI) Debug.LogErrorFormat("{0} Trying to access bundle before init", _logTag);
            return 0;
        }

        if (_numCachesTotal <= numCachesMax) return 0;

        // 1. sort
        int size = _bundleLockMap.Count;
        BundleLockInfo[] infos = new BundleLockInfo[size];
        _bundleLockMap.Values.CopyTo(infos, 0);

        long time = AssetBundles.CommonUtil.CurrentTimeMillis();
        // Sorts every entry, locked or not, by last access time ascending. A bundle held only by
        // dependents takes the latest time among them, and a user-locked one counts as now.
        Array.Sort(infos, delegate (BundleLockInfo x, BundleLockInfo y) {
            long diff = x.GetLastAccessTime(time) - y.GetLastAccessTime(time);
            return diff == 0 ? 0 : (diff < 0 ? -1 : 1);
        });

        // 2. pick
        int num = 0;
        var unloadCandidates = new BundleLockInfo[size];
        for (int i = 0; i < infos.Length; ++i) {
            var info = infos[i];
            // Only loaded bundles with no locks become candidates, kept in age order.
            if (info.IsCached()) {
                unloadCandidates[num++] = info;
            }
        }

        var oldNum = _numCachesTotal;
        int numUnload = num - numCachesMin;
        if (numUnload > 0) {
            // For an entry with no locks the last access time equals its stored time, so this
            // extends the cut over entries with exactly the same time. Example: times 10, 20, 20,
            // 30 with numUnload 2: the third entry also goes.
            long theTime = unloadCandidates[numUnload - 1].time;
            for (; numUnload < num && unloadCandidates[numUnload].GetLastAccessTime(time) == theTime; ++numUnload) {
            }

            // Repeats passes until one unloads nothing; an entry unloaded once is set to null and
            // skipped afterwards.
            for (; ; ) {
                int numSuccess = 0;
                for (int i = 0; i < numUnload; ++i) {
                    if (unloadCandidates[i] == null) continue;
                    if (_Unload(unloadCandidates[i])) {
                        unloadCandidates[i] = null;
                        ++numSuccess;
                    }
                }
                if (numSuccess == 0) break;
                // Maybe there some packages with ref-count == 0 that becomes ref-count > 0 because of another package calling Unload.
            }
        }

        if (_logV) Debug.LogWarningFormat("{0} CollectCaches: {1} -> {2} ({3})",
            _logTag, oldNum, _numCachesTotal, _numCachesTotal - oldNum);

        // Positive count of unloaded bundles; the log above shows the same change as a negative
        // delta.
        return oldNum - _numCachesTotal;
    }

    /// <summary>
    /// Prints totals, then for each loaded bundle its user and dependent lock counts and their
    /// owners; owners whose count fell to zero are still listed with 0, as entries are never
    /// removed from those maps.
    /// </summary>
    public void PrintLockStats(bool detailed = true) {
        if (!Result.Success) {
            if (_logI) Debug.LogErrorFormat("{0} Trying to access bundle before init", _logTag);
            return;
        }

        if (_logV) Debug.LogFormat("{0} lock stats (loaded/caches/locked): {1}/{2}/{3}",
            _logTag, _numLoadedTotal, _numCachesTotal, _numLockedTotal);

        if (detailed) {
            foreach (var kv in _bundleLockMap) {
                var key = kv.Key;
                var info = kv.Value;
                if (info.assetBundle != null) {
                    var sb = new StringBuilder();
                    sb.Append(_logTag);
                    sb.AppendFormat(" '{0}' usr/dep = {1}/{2}", key, info.usrRefCount[0], info.depRefCount[0]);
                    if (info.usrRefCount[0] > 0) {
                        foreach (var i in info.usrRefMetas) {
                            sb.Append("\r\n");
                            sb.AppendFormat("  {0} locks by {1}", i.Value, i.Key);
                        }
                    }
                    if (info.depRefCount[0] > 0) {
                        foreach (var i in info.depRefMetas) {
                            sb.Append("\r\n");
                            sb.AppendFormat("  {0} locks by {1}", i.Value, (i.Key as BundleLockInfo).bundleName);
                        }
                    }
                    if (_logV) Debug.Log(sb.ToString());
                }
            }
        }
    }

    public void ForceClear() {
        ForceClear(_settings.cachesUnloadAllLoadedObjects);
    }

    /// <summary>
    /// Unloads every loaded bundle regardless of locks and zeroes all counts and access times,
    /// keeping the lock entries. An Unlock issued afterwards is refused as going below zero.
    /// </summary>
    public void ForceClear(bool unloadAllLoadedObjects) {
        foreach (var kv in _bundleLockMap) {
            kv.Value.ForceClear(unloadAllLoadedObjects);
        }
        _numLoadedTotal = _numCachesTotal = _numLockedTotal = 0;
    }

    /// <summary>
    /// Lock changes need a non-empty name that is in storedList and marked downloaded; a failure is
    /// logged and the change skipped.
    /// </summary>
    bool CheckBundleLockAccess(string bundleName) {
        if (string.IsNullOrEmpty(bundleName)) {
            if (_logI) Debug.LogErrorFormat("{0} Trying to access bundle with empty bundle name: {1}", _logTag, bundleName);
            return false;
        }

        var info = GetBundleInfo(bundleName);
        if (info == null) {
            if (_logI) Debug.LogErrorFormat("{0} Trying to access bundle that does not exist: {1}", _logTag, bundleName);
            return false;
        }

        if (!info.downloaded) {
            if (_logI) Debug.LogErrorFormat("{0} Trying to access bundle before download it: {1}", _logTag, bundleName);
            return false;
        }

        return true;
    }

    // BundleLockInfo

    class BundleLockInfo {
        /// <summary>
        /// Lock state of one bundle: usrRefCount counts locks from callers and depRefCount locks
        /// from bundles depending on it, each a one-element array so _IncrementEx can pick either
        /// counter by reference.
        /// </summary>
        public string bundleName;
        /// <summary>
        /// Milliseconds from CommonUtil.CurrentTimeMillis when total locks last dropped to zero; 0
        /// after ForceClear.
        /// </summary>
        public long time;
        public AssetBundle assetBundle;
        /// <summary>
        /// Lock count per owner, keyed by the meta passed to Lock; entries that fall to zero stay
        /// in the map.
        /// </summary>
        public Dictionary<object, int> usrRefMetas = new Dictionary<object, int>();
        public int[] usrRefCount = new int[1];
        /// <summary>
        /// Lock count per dependent, keyed by that dependent's BundleLockInfo.
        /// </summary>
        public Dictionary<object, int> depRefMetas = new Dictionary<object, int>();
        public int[] depRefCount = new int[1];

        public BundleLockInfo(string bundleName) {
            this.bundleName = bundleName;
        }

        /// <summary>
        /// A user-locked bundle counts as accessed now.
        /// </summary>
        public long GetAccessTime(long currentTime) {
            return usrRefCount[0] > 0 ? currentTime : time;
        }

        /// <summary>
        /// Picks the bundle whose access time stands for this one: itself if user-locked, otherwise
        /// the dependent with the latest time, if later than its own. Example at now 500: own time
        /// 100, dependents at 300 and one user-locked: the user-locked one wins and the search
        /// stops. Dependents whose count fell to zero still take part while depRefCount is above
        /// zero.
        /// </summary>
        public BundleLockInfo GetLastAccessBundle(long currentTime) {
            long theTime = GetAccessTime(currentTime);
            if (theTime >= currentTime) return this;

            if (depRefCount[0] > 0) {
                BundleLockInfo theInfo = null;
                foreach (var key in depRefMetas.Keys) {
                    var info = key as BundleLockInfo;
                    long lastAccessTime = info.GetAccessTime(currentTime);
                    if (lastAccessTime > theTime) {
                        theTime = lastAccessTime;
                        theInfo = info;
                        if (theTime >= currentTime) break;
                    }
                }
                return theInfo == null ? this : theInfo;
            }

            return this;
        }

        public long GetLastAccessTime(long currentTime) {
            return GetLastAccessBundle(currentTime).GetAccessTime(currentTime);
        }

        /// <summary>
        /// Loaded but unreferenced, the state counted by _numCachesTotal.
        /// </summary>
        public bool IsCached() {
            return usrRefCount[0] == 0 && depRefCount[0] == 0 && assetBundle != null;
        }

        public void ForceClear(bool unloadAllLoadedObjects) {
            usrRefMetas.Clear();
            usrRefCount[0] = 0;
            depRefMetas.Clear();
            depRefCount[0] = 0;
            time = 0;

            if (assetBundle) {
                assetBundle.Unload(unloadAllLoadedObjects);
                assetBundle = null;
            }
        }
    }

    /// <summary>
    /// Bundle name to lock state; filled during startup for every stored name and never emptied.
    /// Keys are full variant names, as every caller remaps before the lookup.
    /// </summary>
    Dictionary<string, BundleLockInfo> _bundleLockMap = new Dictionary<string, BundleLockInfo>();

    void NewBundleLockInfo(string bundleName) {
        // A later StartManager keeps the entries, and the bundles they hold, of the earlier one.
        if (!_bundleLockMap.ContainsKey(bundleName)) _bundleLockMap.Add(bundleName, new BundleLockInfo(bundleName));
    }

    /// <summary>
    /// Changes the user or dependent lock count of one bundle by inc for owner meta and keeps the
    /// three totals in step: the file loads on the step from zero locks, and time is stamped on the
    /// step back to zero. A step that would push an owner below zero is refused, and a bundle
    /// failing CheckBundleLockAccess is left as it is.
    /// </summary>
    void _IncrementEx(BundleLockInfo info, object meta, int inc, bool user, long timeNow) {
        if (!CheckBundleLockAccess(info.bundleName)) return;

        if (meta == null) meta = this;

        // The transitions below use user plus dependent locks, so a bundle held only by dependents
        // still counts as locked.
        int oldCount = info.usrRefCount[0] + info.depRefCount[0];
        int newCount = oldCount + inc;

        if (_logV && _logLockInfo) Debug.LogFormat("{0} _Increment '{1}': ({2}) {3} -> {4}", _logTag, info.bundleName, user ? '●' : '○', oldCount, newCount);

        Dictionary<object, int> metaMap = user ? info.usrRefMetas : info.depRefMetas;
        int[] refCountBucket = user ? info.usrRefCount : info.depRefCount;

        int metaCount;
        if (metaMap.TryGetValue(meta, out metaCount)) {
            if (metaCount + inc < 0) {
                if (_logI) Debug.LogErrorFormat("{0} _Increment '{1}': Negative ref-count is not allowed", _logTag, info.bundleName);
                return;
            }

            metaCount += inc;
            metaMap[meta] = metaCount;
        } else {
            if (inc < 0) {
                if (_logI) Debug.LogErrorFormat("{0} _Increment '{1}': Negative ref-count is not allowed", _logTag, info.bundleName);
                return;
            }

            metaCount = inc;
            metaMap.Add(meta, metaCount);
        }

        // Taken before the update so the user-lock transition for dependencies can be detected
        // below.
        int oldUsrCount = info.usrRefCount[0];
        refCountBucket[0] += inc;

        // Only the step from unreferenced to referenced loads the file. Further locks only add to
        // the counts.
        if (oldCount <= 0 && newCount > 0) {
            ++_numLockedTotal;

            // A loaded bundle with no locks was a cache, so it leaves that count instead of
            // loading again.
            if (info.assetBundle != null) {
                --_numCachesTotal;
            } else {
                // Load
                string path = AssetBundles.BundleFileUtil.GetRealBundlePath(info.bundleName);
                if (_logV && _logBundleLoadInfo) Debug.LogFormat("{0} _Increment '{1}': Loading bundle from file: {2}", _logTag, info.bundleName, path);
                info.assetBundle = AssetBundle.LoadFromFile(path);
                if (info.assetBundle != null) {
                    ++_numLoadedTotal;
                } else {
                    if (_logI) Debug.LogErrorFormat("{0} _Increment '{1}': Loading failed", _logTag, info.bundleName);
                    // A failed load takes the lock back, so a caller given null owes no Unlock and
                    // the next Lock loads the file again.
                    metaMap[meta] = metaCount - inc;
                    refCountBucket[0] -= inc;
                    --_numLockedTotal;
                    return;
                }
            }
        } else if (oldCount > 0 && newCount <= 0) {
            --_numLockedTotal;

            info.time = timeNow;
            ++_numCachesTotal;
            if (_logV && _logLockInfo) Debug.LogFormat("{0} _Increment '{1}': locked/caches = {2}/{3}", _logTag, info.bundleName, _numLockedTotal, _numCachesTotal);
        }

        // Dependencies are held while the bundle has user locks, whether or not dependents also
        // lock it, so the same step that locks them releases them.
        if (user && oldUsrCount <= 0 && info.usrRefCount[0] > 0) {
            // Dependencies are locked with user false and this bundle as owner, so the recursion
            // never reaches their own dependencies; the manifest's list already holds the whole
            // tree. Every name in it needs a lock entry, as the lookup throws otherwise.
            string[] deps = GetDependencies(info.bundleName);
            if (deps != null) {
                for (int i = 0; i < deps.Length; ++i) {
                    var subInfo = _bundleLockMap[deps[i]];
                    _IncrementEx(subInfo, info, 1, false, timeNow);
                    // A dependency that could not be locked, for example not downloaded or failing
                    // to load, is only logged; the user lock on this bundle stands.
                    if (subInfo.depRefCount[0] <= 0) if (_logI) Debug.LogErrorFormat("{0} _Increment '{1}': Could not dependent-lock on '{2}'", _logTag, info.bundleName, subInfo.bundleName);
                }
            }
        } else if (user && oldUsrCount > 0 && info.usrRefCount[0] <= 0) {
            string[] deps = GetDependencies(info.bundleName);
            if (deps != null) {
                for (int i = 0; i < deps.Length; ++i) {
                    var subInfo = _bundleLockMap[deps[i]];
                    _IncrementEx(subInfo, info, -1, false, timeNow);
                }
            }
        }
    }

    /// <summary>
    /// A lock followed at once by an unlock: the file loads if needed and the bundle ends as a
    /// cache stamped with timeNow, while a bundle already locked only keeps its counts.
    /// </summary>
    void _Cache(BundleLockInfo info, object meta, bool user, long timeNow) {
        _IncrementEx(info, meta, 1, user, timeNow);
        _IncrementEx(info, meta, -1, user, timeNow);
    }

    bool _Unload(BundleLockInfo info) {
        return _Unload(info, _settings.cachesUnloadAllLoadedObjects);
    }

    /// <summary>
    /// Unloads only a loaded bundle with no locks and returns true; since that bundle was a cache,
    /// both loaded and cache totals drop by one.
    /// </summary>
    bool _Unload(BundleLockInfo info, bool unloadAllLoadedObjects) {
        // Prevent unload when package is still being depended
        if (info.usrRefCount[0] + info.depRefCount[0] == 0 && info.assetBundle != null) {
            info.assetBundle.Unload(unloadAllLoadedObjects);
            info.assetBundle = null;

            --_numLoadedTotal;
            --_numCachesTotal;
            return true;
        }
        return false;
    }

    #region Private

    bool _logLockInfo = false;
    bool _logBundleLoadInfo = false;
    /// <summary>
    /// _numCachesTotal counts loaded bundles with no locks, _numLoadedTotal bundles loaded from
    /// file and not yet unloaded, _numLockedTotal bundles holding at least one lock.
    /// </summary>
    int _numCachesTotal = 0;
    int _numLoadedTotal = 0;
    int _numLockedTotal = 0;

    #endregion

    // Download

    public AssetBundles.DownloadWorker DownloadMeta(string contentName, string url, string path, Action<AssetBundles.DownloadWorker> callback) {
        // Fetches one file to path without the init check or the exclusive slot, so startup can
        // use it for list.json; a null callback is allowed.
        return new AssetBundles.DownloadWorker(contentName, url, path, 0, false, CheckInternet)
            .Start(delegate(AssetBundles.DownloadWorker worker) {
                if (callback != null) callback(worker);
            });
    }

    /// <summary>
    /// Downloads every bundle in stack with settings.maxNumThreads workers and returns the running
    /// downloader, or null before a successful start. It takes the exclusive slot like
    /// StartManager, so its callback must run before another Download or StartManager can begin.
    /// </summary>
    public AssetBundles.BundleDownloader Download(string contentName, Dictionary<string, AssetBundles.RemoteBundleInfo> stack, Action<AssetBundles.BundleDownloader> userCallback) {
        if (!Result.Success) {
            if (_logI) Debug.LogErrorFormat("{0} Trying to download bundles before init", _logTag);
            return null;
        }

        if (_exclusiveWorkMethod != null) {
            throw new Exception(
                string.Format("Can not start another exclusive work before finish: {0}.{1}",
                    _exclusiveWorkMethod.DeclaringType.Name, _exclusiveWorkMethod.Name));
        }

        _exclusiveWorkMethod = MethodBase.GetCurrentMethod();

        Action<AssetBundles.BundleDownloader> callback = delegate (AssetBundles.BundleDownloader downloader) {
            if (!Application.isPlaying) return;

            if (_isDownloadedBundleListCacheDirty) {
                if (AssetBundles.DownloadedBundleListCache.Save(storedList, _settings.cryptoKey128)) {
                    SetDownloadedBundleListCacheDirty(false);
                }
            }

            _exclusiveWorkMethod = null;

            if (userCallback != null) {
                userCallback(downloader);
            }
        };

        // stack is normally filled by the Stack methods below.
        return new AssetBundles.BundleDownloader(contentName, stack.Values, _settings.maxNumThreads, _settings.useLzmaZip2, CheckInternet, _settings.cryptoKey128)
            .Start(callback);
    }

    public void StackDownloadVariant(Dictionary<string, AssetBundles.RemoteBundleInfo> stack, string bundleName) {
        StackDownloadVariantEx(stack, bundleName, false);
    }

    public void StackDownloadVariant(Dictionary<string, AssetBundles.RemoteBundleInfo> stack, IList<string> bundleNames) {
        StackDownloadVariantEx(stack, bundleNames, false);
    }

    public void StackCheckMd5Variant(Dictionary<string, AssetBundles.RemoteBundleInfo> stack, string bundleName) {
        StackDownloadVariantEx(stack, bundleName, true);
    }

    public void StackCheckMd5Variant(Dictionary<string, AssetBundles.RemoteBundleInfo> stack, IList<string> bundleNames) {
        StackDownloadVariantEx(stack, bundleNames, true);
    }

    void StackDownloadVariantEx(Dictionary<string, AssetBundles.RemoteBundleInfo> stack, string bundleName, bool forMd5Check) {
        List<string> pureNameStack = new List<string>();
        __StackDownloadVariantBundles(stack, bundleName, pureNameStack, forMd5Check);
    }

    void StackDownloadVariantEx(Dictionary<string, AssetBundles.RemoteBundleInfo> stack, IList<string> bundleNames, bool forMd5Check) {
        List<string> pureNameStack = new List<string>();
        for (int i = 0; i < bundleNames.Count; i++) {
            __StackDownloadVariantBundles(stack, bundleNames[i], pureNameStack, forMd5Check);
        }
    }

    /// <summary>
    /// Adds every variant of the bundle's pure name, visiting each variant's dependencies first and
    /// skipping names already in stack. Only bundles not yet downloaded are added, unless
    /// forMd5Check, which adds all of them. pureNameStack holds pure names already visited in this
    /// call, so shared or circular dependencies are walked once; an unknown pure name throws at the
    /// lookup.
    /// </summary>
    void __StackDownloadVariantBundles(Dictionary<string, AssetBundles.RemoteBundleInfo> stack, string bundleName, List<string> pureNameStack, bool forMd5Check) {
        if (!Result.Success) {
            if (_logI) Debug.LogErrorFormat("{0} Trying to download bundles before init", _logTag);
            return;
        }

        string pureBundleName = GetPureBundleName(bundleName);
        // Example: asking for "ui.hd" after "ui.sd" in one list returns here, since both share
        // "ui" and all its variants were handled the first time.
        if (pureNameStack.Contains(pureBundleName)) {
            return;
        } else {
            pureNameStack.Add(pureBundleName);
        }

        var bundleVariantsList = this._bundleVariants[pureBundleName];
        Dictionary<string, AssetBundles.RemoteBundleInfo> variantsInfoList = bundleVariantsList.variantsStats;
        foreach (KeyValuePair<string, AssetBundles.RemoteBundleInfo> kv in variantsInfoList) {
            string key = kv.Key;
            AssetBundles.RemoteBundleInfo value = kv.Value;

            string[] dependencies;
            if (_dependencies.TryGetValue(key, out dependencies)) {
                for (int i = 0; i < dependencies.Length; i++) {
                    string depBundleName = dependencies[i];
                    if (!stack.ContainsKey(depBundleName)) {
                        __StackDownloadVariantBundles(stack, depBundleName, pureNameStack, forMd5Check);
                    }
                }
            }

            if (!stack.ContainsKey(key)) {
                var needsToDownload = !value.downloaded;
                if (needsToDownload || forMd5Check) {
                    stack[key] = value;
                }
            }
        }
    }

    public void StackDownloadEssential(Dictionary<string, AssetBundles.RemoteBundleInfo> stack, string bundleName) {
        StackDownloadEssentialEx(stack, bundleName, false);
    }

    public void StackDownloadEssential(Dictionary<string, AssetBundles.RemoteBundleInfo> stack, IList<string> bundleNames) {
        StackDownloadEssentialEx(stack, bundleNames, false);
    }

    public void StackCheckMd5Essential(Dictionary<string, AssetBundles.RemoteBundleInfo> stack, string bundleName) {
        StackDownloadEssentialEx(stack, bundleName, true);
    }

    public void StackCheckMd5Essential(Dictionary<string, AssetBundles.RemoteBundleInfo> stack, IList<string> bundleNames) {
        StackDownloadEssentialEx(stack, bundleNames, true);
    }

    void StackDownloadEssentialEx(Dictionary<string, AssetBundles.RemoteBundleInfo> stack, string bundleName, bool forMd5Check) {
        List<string> pureNameStack = new List<string>();
        __StackDownloadEssentialBundles(stack, bundleName, pureNameStack, forMd5Check);
    }

    void StackDownloadEssentialEx(Dictionary<string, AssetBundles.RemoteBundleInfo> stack, IList<string> bundleNames, bool forMd5Check) {
        List<string> pureNameStack = new List<string>();
        for (int i = 0; i < bundleNames.Count; i++) {
            __StackDownloadEssentialBundles(stack, bundleNames[i], pureNameStack, forMd5Check);
        }
    }

    /// <summary>
    /// Like the variant planner but adds only the variant RemapVariantName chooses, plus its
    /// dependencies, which are already remapped. Names that do not remap or are missing from
    /// storedList are logged and skipped.
    /// </summary>
    void __StackDownloadEssentialBundles(Dictionary<string, AssetBundles.RemoteBundleInfo> stack, string bundleName, List<string> pureNameStack, bool forMd5Check) {
        if (!Result.Success) {
            if (_logI) Debug.LogErrorFormat("{0} Trying to download bundles before init", _logTag);
            return;
        }

        string pureBundleName = GetPureBundleName(bundleName);
        if (pureNameStack.Contains(pureBundleName)) {
            return;
        } else {
            pureNameStack.Add(pureBundleName);
        }

        string bundleNameWithVariant = RemapVariantName(bundleName);
        if(bundleNameWithVariant == null){
            Debug.LogErrorFormat("bundleName:[{0}] has no variant name.", bundleName);
            return;
        }
        if (!storedList.ContainsKey(bundleNameWithVariant)) {
            Debug.LogErrorFormat("there is no variant name:[{0}] in storedList", bundleNameWithVariant);
            return;
        }

        var bundleEssentialInfo = storedList[bundleNameWithVariant];

        string[] dependencies;
        if (_dependencies.TryGetValue(bundleNameWithVariant, out dependencies)) {
            for (int i = 0; i < dependencies.Length; i++) {
                string depBundleName = dependencies[i];
                if (!stack.ContainsKey(depBundleName)) {
                    __StackDownloadEssentialBundles(stack, depBundleName, pureNameStack, forMd5Check);
                }
            }
        }

        if (!stack.ContainsKey(bundleNameWithVariant)) {
            var needsToDownload = !bundleEssentialInfo.downloaded;
            if (needsToDownload || forMd5Check) {
                stack[bundleNameWithVariant] = bundleEssentialInfo;
            }
        }
    }

    // Asset

    static public UnityEngine.Object LoadAsset(string bundleName, string assetName, Type type) {
        // A non-null asset from BundleTable wins; otherwise the asset is loaded from a bundle, in
        // play mode only.
        if (string.IsNullOrEmpty(assetName)) {
            if (_logI) Debug.LogErrorFormat("{0} Asset name is null or empty, bundleName: {1} assetName: {2}",
                _logTag, bundleName, assetName);
            return null;
        }

        var asset = BundleTable.Load(bundleName, assetName, type);
        if (asset != null) {
            return asset;
        }

        if (Application.isPlaying) {
            return Instance.LoadAssetWithBundle(bundleName, assetName, type);
        }

        if (_logI) Debug.LogErrorFormat("{0} (Not playing) Can not access asset bundles, bundleName: {1}", _logTag, bundleName);

        return null;
    }

    /// <summary>
    /// The bundle is locked only for the synchronous load; after Unlock it stays loaded as a cache,
    /// so repeated loads reuse it until caches are collected.
    /// </summary>
    UnityEngine.Object LoadAssetWithBundle(string bundleName, string assetName, Type type) {
        bundleName = Instance.RemapVariantName(bundleName);
        AssetBundle ab = null;
        try {
            ab = Lock(bundleName, this);
            if (ab == null) {
                if (_logI) Debug.LogErrorFormat("{0} Bundle not loaded. bundleName:{1} assetName:{2}", _logTag, bundleName, assetName);
                return null;
            }

            return ab.LoadAsset(assetName, type);
        } finally {
            if (ab != null) {
                Unlock(bundleName, this);
            }
        }
    }
    public static T LoadAsset<T>(string bundleName, string assetName) where T : UnityEngine.Object {
        if (string.IsNullOrEmpty(assetName)) {
            return null;
        }

        return LoadAsset(bundleName, assetName, typeof(T)) as T;
    }

    static public UnityEngine.Object[] LoadAllAssets(string bundleName, Type type) {
        if (Application.isPlaying) {
            return Instance.LoadAllAssetsWithBundle(bundleName, type);
        }

        if (_logI) Debug.LogErrorFormat("{0} (Not playing) Can not access asset bundles, bundleName: {1}", _logTag, bundleName);

        return null;
    }
    static public string[] GetAllAssetNames(string bundleName){
        // Unlike the other static entries, returns null when no instance exists yet instead of
        // creating one.
        if(!HasInstance) return null;
        if (Application.isPlaying) {
            return Instance._GetAllAssetNames(bundleName);
        }

        if (_logI) Debug.LogErrorFormat("{0} (Not playing) Can not access asset bundles, bundleName: {1}", _logTag, bundleName);

        return null;        
    }

    UnityEngine.Object[] LoadAllAssetsWithBundle(string bundleName, Type type) {
        bundleName = RemapVariantName(bundleName);
        AssetBundle ab = null;
        try {
            ab = Lock(bundleName, this);
            if (ab == null) {
                if (_logI) Debug.LogErrorFormat("{0} Bundle not loaded: {1}", _logTag, bundleName);
                return null;
            }

            return ab.LoadAllAssets(type);
        } finally {
            if (ab != null) {
                Unlock(bundleName, this);
            }
        }
    }

    /// <summary>
    /// BundleTable's names win when non-null; otherwise the bundle is locked just long enough to
    /// read its asset names.
    /// </summary>
    string[] _GetAllAssetNames(string bundleName) {
        var names = BundleTable.GetAssetNames(bundleName);
        if(names != null) return names;

        bundleName = RemapVariantName(bundleName);
        AssetBundle ab = null;
        try {
            ab = Lock(bundleName, this);
            if (ab == null) {
                if (_logI) Debug.LogErrorFormat("{0} Bundle not loaded: {1}", _logTag, bundleName);
                return null;
            }

            return ab.GetAllAssetNames();
        } finally {
            if (ab != null) {
                Unlock(bundleName, this);
            }
        }
    }

    public static T[] LoadAllAssets<T>(string bundleName) where T : UnityEngine.Object {
        var assets = LoadAllAssets(bundleName, typeof(T));
        // The engine returns a plain Object[], so each element is cast on its own.
        return assets == null ? null : Array.ConvertAll(assets, asset => asset as T);
    }

    static public LoadAssetTracker LoadAssetAsync(string bundleName, string assetName, Type type) {
        if (!Application.isPlaying) {
            if (_logI) Debug.LogErrorFormat("{0} (Not playing) Can not access asset bundles, bundleName: {1}", _logTag, bundleName);
            return null;
        }
        return Instance.LoadAssetAsyncCore(bundleName, assetName, type);
    }

    LoadAssetTracker LoadAssetAsyncCore(string bundleName, string assetName, Type type) {

        // A non-null tracker from BundleTable wins without touching any bundle.
        var tracker = BundleTable.LoadAsync(bundleName, assetName, type, this);
        if(tracker != null) return tracker;
        
        bundleName = RemapVariantName(bundleName);
        AssetBundle ab = null;
        try {
            ab = Lock(bundleName, this);
            if (ab == null) {
                if (_logI) Debug.LogErrorFormat("{0} Bundle not loaded: {1}", _logTag, bundleName);
                return null;
            }

            var request = ab.LoadAssetAsync(assetName, type);
            var result = LoadAssetTracker.FromRequest(this, bundleName, request);
            // Clearing ab keeps the lock past this method, since the finally block then skips
            // Unlock; the tracker receives the manager and bundle name. If creating the tracker
            // throws, ab is still set and the lock is released.
            ab = null;

            return result;
        } finally {
            if (ab != null) {
                Unlock(bundleName, this);
            }
        }
    }

    // Asset Resource

    static public void UnloadAsset(string bundleName, bool unloadAllLoadedObjects) {
        // Bundles known to BundleTable are unloaded there; otherwise Unload, which acts only on a
        // loaded bundle with no locks.
        if(BundleTable.ContainsBundle(bundleName)){
            BundleTable.UnloadAsset(bundleName);
            return;
        }

        if (Application.isPlaying) {
            Instance.Unload(bundleName, unloadAllLoadedObjects);
        } else {
            if (_logI) Debug.LogErrorFormat("{0} (Not playing) Can not access asset bundles, bundleName: {1}", _logTag, bundleName);
        }
    }

    // Scene

    static public bool LoadScene(string bundleName, string sceneName, LoadSceneMode mode) {
        if (Application.isPlaying) {
            return Instance.LoadSceneWithBundle(bundleName, sceneName, mode);
        }

        if (_logI) Debug.LogErrorFormat("{0} (Not playing) Can not access asset bundles, bundleName: {1}", _logTag, bundleName);

        return false;
    }

    /// <summary>
    /// An empty bundleName loads the scene with no bundle. The lock covers only the LoadScene call;
    /// afterwards the bundle stays loaded as a cache unless something else locks it.
    /// </summary>
    bool LoadSceneWithBundle(string bundleName, string sceneName, LoadSceneMode mode) {
        AssetBundle ab = null;
        try {
            if (!string.IsNullOrEmpty(bundleName)) {
                bundleName = RemapVariantName(bundleName);
                ab = Lock(bundleName, this);
                if (ab == null) {
                    if (_logI) Debug.LogErrorFormat("{0} Bundle not loaded: {1}", _logTag, bundleName);
                    return false;
                }
            }

            SceneManager.LoadScene(sceneName, mode);
            return true;
        } finally {
            if (ab != null) {
                Unlock(bundleName, this);
            }
        }
    }

    static public LoadAssetTracker LoadSceneAsync(string bundleName, string sceneName, bool isAdditive) {
        if (!Application.isPlaying) {
            if (_logI) Debug.LogErrorFormat("{0} (Not playing) Can not access asset bundles, bundleName: {1}", _logTag, bundleName);
            return null;
        }
        return Instance.LoadSceneAsyncCore(bundleName, sceneName, isAdditive);
    }

    LoadAssetTracker LoadSceneAsyncCore(string bundleName, string sceneName, bool isAdditive) {
        AssetBundle ab = null;
        try {
            if (!string.IsNullOrEmpty(bundleName)) {
                bundleName = RemapVariantName(bundleName);
                ab = Lock(bundleName, this);
                if (ab == null) {
                    if (_logI) Debug.LogErrorFormat("{0} Bundle not loaded: {1}", _logTag, bundleName);
                    return null;
                }
            }

            var mode = isAdditive ? LoadSceneMode.Additive : LoadSceneMode.Single;
            var op = SceneManager.LoadSceneAsync(sceneName, mode);
            // With no bundle locked the tracker gets a null name, so no lock is tied to it.
            var result = LoadAssetTracker.FromOperation(this, ab != null ? bundleName : null, op);
            ab = null;

            return result;
        } finally {
            if (ab != null) {
                Unlock(bundleName, this);
            }
        }
    }

    // Bundle Info
    public AssetBundles.RemoteBundleInfo GetBundleInfo(string bundleName) {
        // Exact lookup in storedList with no variant remap; null for unknown names, with an error
        // logged only before a successful start.
        AssetBundles.RemoteBundleInfo ari = null;
        storedList.TryGetValue(bundleName, out ari);

        if (ari == null && !Result.Success && _logI) {
            Debug.LogErrorFormat("{0} Trying to access bundles before init", _logTag);
        }

        return ari;
    }

    static public List<string> GetAllBundleNames(bool withManifestAsset = false) {
        // A non-empty BundleTable list wins; otherwise the stored names, with the manifest removed
        // unless withManifestAsset is set.
        var tableNames = BundleTable.GetAssetBundleNames();
        if (tableNames != null && tableNames.Count > 0) {
            return tableNames;
        }

        if (Application.isPlaying) {
            return Instance.GetAllBundleNamesWithBundle(withManifestAsset);
        }

        if (_logI) Debug.LogErrorFormat("{0} (Not playing) Can not access asset bundles", _logTag);

        return null;
    }

    List<string> GetAllBundleNamesWithBundle(bool withManifestAsset) {
        if (!Result.Success) {
            if (_logI) Debug.LogErrorFormat("{0} Trying to access bundles before init", _logTag);
            return null;
        }

        List<string> names = new List<string>();
        names.AddRange(storedList.Keys);

        if (!withManifestAsset) {
            names.Remove(_manifestAssetName);
        }

        return names;
    }

    static public bool IsBundle(string bundleName) {
        if (BundleTable.ContainsBundle(bundleName)) {
            return true;
        }

        if (Application.isPlaying) {
            return Instance.IsBundleWithBundle(bundleName);
        }

        if (_logI) Debug.LogErrorFormat("{0} (Not playing) Can not access asset bundles, bundleName: {1}", _logTag, bundleName);

        return false;
    }

    bool IsBundleWithBundle(string bundleName) {
        // The manifest counts as a bundle even before startup succeeds. Otherwise any name sharing
        // a pure name with a listed bundle counts, e.g. "ui.xx" when only "ui.hd" is listed.
        if (bundleName == _manifestAssetName) {
            return true;
        }

        if (!Result.Success) {
            if (_logI) Debug.LogErrorFormat("{0} Trying to access bundles before init", _logTag);
            return false;
        }

        string pureName = GetPureBundleName(bundleName);
        return _bundleVariants.ContainsKey(pureName);
    }

    static public bool IsBundleExists(string bundleName) {
        return IsBundleAssetExistsEx(bundleName, null, false);
    }

    static public bool IsBundleExists(IList<string> bundleNames){
        // True for an empty list; stops at the first name that is missing.
        for(int i = 0; i < bundleNames.Count; i++){
            if(!IsBundleExists(bundleNames[i])){
                return false;
            }
        }
        return true;
    }

    static public bool IsBundleAssetExists(string bundleName, string assetName) {
        return IsBundleAssetExistsEx(bundleName, assetName, true);
    }

    static bool IsBundleAssetExistsEx(string bundleName, string assetName, bool checkAsset) {
        if (string.IsNullOrEmpty(bundleName))
            return false;

        if (checkAsset && string.IsNullOrEmpty(assetName))
            return false;

        if(!checkAsset){
            if(BundleTable.ContainsBundle(bundleName)) return true;
        }
        else{
            if(BundleTable.ContainsBundleAsset(bundleName, assetName)) return true;
        }

        if (Application.isPlaying) {
            return Instance.IsBundleAssetExistsExWithBundle(bundleName, assetName, checkAsset);
        }

        if (_logI) Debug.LogErrorFormat("{0} (Not playing) Can not access asset bundles, bundleName: {1}", _logTag, bundleName);

        return false;
    }

    bool IsBundleAssetExistsExWithBundle(string bundleName, string assetName, bool checkAsset) {
        if (!Result.Success) {
            if (_logI) Debug.LogErrorFormat("{0} Trying to access bundles before init", _logTag);
            return false;
        }

        string pureName = GetPureBundleName(bundleName);
        AssetBundleVariants variantsList = null;
        if (!_bundleVariants.TryGetValue(pureName, out variantsList)) {
            return false;
        }

        Dictionary<string, AssetBundles.RemoteBundleInfo> variantsInfoList = variantsList.variantsStats;
        // Every variant of the pure name must be downloaded, not only the one remapping would
        // pick.
        foreach (AssetBundles.RemoteBundleInfo variantInfo in variantsInfoList.Values) {
            if (!variantInfo.downloaded) {
                return false;
            }
        }

        if (!checkAsset) {
            return true;
        }

        // Locked with the manager as owner for the name check and released in finally; the bundle
        // then stays loaded as a cache.
        var ab = Lock(bundleName);
        if (ab == null) {
            return false;
        }

        try {
            var names = ab.GetAllAssetNames();
            // Matching ignores case and accepts four forms of each stored name. Example:
            // "assets/ui/icon.png" matches "Assets/UI/icon.png", "assets/ui/icon", "icon.png" and
            // "icon".
            string lwrName = assetName.ToLower();
            for (int i = 0; i < names.Length; i++) {
                string iName = names[i].ToLower();
                if (lwrName == iName) {
                    return true;
                }

                int iPivot0 = iName.LastIndexOf('.');
                // An extension counts only when the last '.' follows the last '/', so
                // "assets/v1.2/icon" has none; the length includes the dot.
                int iPivotCharCount = iPivot0 <= iName.LastIndexOf('/') ? 0 : (iName.Length - iPivot0);
                string noExtensionIname = iName;
                if (iPivotCharCount > 0) {
                    noExtensionIname = iName.Substring(0, iName.Length - iPivotCharCount);
                    if (lwrName == noExtensionIname) {
                        return true;
                    }
                }

                string iName2 = iName;
                int iPivot1 = iName2.LastIndexOf('/');
                int iPivotCharCount2 = iPivot1 < 0 ? 0 : iPivot1 + 1;
                if (iPivotCharCount2 > 0) {
                    iName2 = iName2.Substring(iPivotCharCount2);
                    if (lwrName == iName2) {
                        return true;
                    }

                    string noExtensionIname2 = iName2;
                    // Reuses the extension length measured after the last '/', e.g. 4 for '.png'.
                    if (iPivotCharCount > 0) {
                        noExtensionIname2 = noExtensionIname2.Substring(0, noExtensionIname2.Length - iPivotCharCount);
                        if (lwrName == noExtensionIname2) {
                            return true;
                        }
                    }
                }
            }
        } finally {
            Unlock(bundleName);
        }

        return false;
    }

    #region Private

    /// <summary>
    /// Variant group for one pure name: variantsStats maps each full name, e.g. "ui.hd", to its
    /// bundle record.
    /// </summary>
    class AssetBundleVariants {
        public string pureBundleName;
        public Dictionary<string, AssetBundles.RemoteBundleInfo> variantsStats;
        public AssetBundleVariants(string pureBundleName) {
            this.pureBundleName = pureBundleName;
            variantsStats = new Dictionary<string, AssetBundles.RemoteBundleInfo>();
        }
    }

    #endregion
}
