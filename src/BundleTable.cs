using System;
using System.Collections.Generic;
using JsonFx.Json;
using UnityEngine;

/// <summary>
/// Bundles that ship inside the app under Resources instead of being downloaded. BundleManager
/// tries them before the downloaded ones. The table is the text asset 'BundleTable' in Resources,
/// JSON of the form {"bundle": ["asset", ...]}, read on first use. Without that asset the table is
/// empty and every call falls through.
/// </summary>
public class BundleTable
{
    static Dictionary<string, string[]> _table;
    static Dictionary<string, List<UnityEngine.Object>> _loadedAssets = new Dictionary<string, List<UnityEngine.Object>>();

    static Dictionary<string, string[]> Table
    {
        get
        {
            if (_table == null)
            {
                _table = new Dictionary<string, string[]>();
                var tableAsset = Resources.Load<TextAsset>("BundleTable");
                if (tableAsset != null)
                {
                    var root = JsonReader.Deserialize(tableAsset.text) as Dictionary<string, object>;
                    foreach (var pair in root)
                    {
                        var assets = pair.Value as Array;
                        var names = new string[assets.Length];
                        for (int i = 0; i < names.Length; i++)
                        {
                            names[i] = assets.GetValue(i) as string;
                        }
                        _table[pair.Key] = names;
                    }
                    Resources.UnloadAsset(tableAsset);
                }
            }
            return _table;
        }
    }

    public static bool ContainsBundle(string bundleName)
    {
        return !string.IsNullOrEmpty(bundleName) && Table.ContainsKey(bundleName);
    }

    /// <summary>
    /// Asset names match the table's entries ignoring case.
    /// </summary>
    public static bool ContainsBundleAsset(string bundleName, string assetName)
    {
        string[] names = GetAssetNames(bundleName);
        if (names == null || string.IsNullOrEmpty(assetName))
        {
            return false;
        }
        for (int i = 0; i < names.Length; i++)
        {
            if (string.Equals(names[i], assetName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    public static string[] GetAssetNames(string bundleName)
    {
        string[] names;
        if (string.IsNullOrEmpty(bundleName) || !Table.TryGetValue(bundleName, out names))
        {
            return null;
        }
        return names;
    }

    public static List<string> GetAssetBundleNames()
    {
        return new List<string>(Table.Keys);
    }

    /// <summary>
    /// Loads 'bundle/asset' from Resources. Null when the bundle is not in the table or the asset
    /// is not found.
    /// </summary>
    public static UnityEngine.Object Load(string bundleName, string assetName, Type type)
    {
        if (!ContainsBundle(bundleName))
        {
            return null;
        }
        var asset = Resources.Load(bundleName + "/" + assetName, type);
        if (asset != null)
        {
            List<UnityEngine.Object> loaded;
            if (!_loadedAssets.TryGetValue(bundleName, out loaded))
            {
                loaded = new List<UnityEngine.Object>();
                _loadedAssets[bundleName] = loaded;
            }
            loaded.Add(asset);
        }
        return asset;
    }

    /// <summary>
    /// Resources load at once, so the tracker is already finished and holds no bundle lock.
    /// </summary>
    public static LoadAssetTracker LoadAsync(string bundleName, string assetName, Type type, object unlockMeta)
    {
        return LoadAssetTracker.FromAsset(Load(bundleName, assetName, type));
    }

    /// <summary>
    /// Unloads every asset loaded from the bundle so far.
    /// </summary>
    public static void UnloadAsset(string bundleName)
    {
        List<UnityEngine.Object> loaded;
        if (string.IsNullOrEmpty(bundleName) || !_loadedAssets.TryGetValue(bundleName, out loaded))
        {
            return;
        }
        for (int i = 0; i < loaded.Count; i++)
        {
            Resources.UnloadAsset(loaded[i]);
        }
        _loadedAssets.Remove(bundleName);
    }
}
