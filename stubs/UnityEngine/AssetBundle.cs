// Stand-in for the Unity engine (UnityEngine): asset bundles as zip archives whose entries are the assets.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public class AssetBundleRequest : AsyncOperation
    {
        public Object asset { get; internal set; }
        public Object[] allAssets { get; internal set; }
    }

    public class AssetBundle : Object
    {
        readonly List<(string path, byte[] data)> entries = new List<(string, byte[])>();

        // Null when the file is missing or not a zip. Entries are read into memory and the file closed.
        public static AssetBundle LoadFromFile(string path)
        {
            try
            {
                using var zip = ZipFile.OpenRead(path);
                var bundle = new AssetBundle { name = Path.GetFileName(path) };
                foreach (var e in zip.Entries)
                {
                    if (e.FullName.EndsWith("/")) continue;
                    using var s = e.Open();
                    var ms = new MemoryStream();
                    s.CopyTo(ms);
                    bundle.entries.Add((e.FullName, ms.ToArray()));
                }
                return bundle;
            }
            catch (Exception) { return null; }
        }

        // Full path or file name, with or without extension, ignoring case.
        static bool Matches(string path, string name)
        {
            var file = Path.GetFileName(path);
            var dot = path.LastIndexOf('.');
            var noExt = dot > path.LastIndexOf('/') ? path.Substring(0, dot) : path;
            return string.Equals(path, name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(noExt, name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(file, name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(Path.GetFileNameWithoutExtension(file), name, StringComparison.OrdinalIgnoreCase);
        }

        static Object Load((string path, byte[] data) e, Type type)
        {
            if (type == typeof(AssetBundleManifest))
                return Matches(e.path, "AssetBundleManifest") ? new AssetBundleManifest(Encoding.UTF8.GetString(e.data)) : null;
            // Every other entry loads as a TextAsset whatever its content, and a type that
            // TextAsset cannot be assigned to, such as Texture2D, gives null; Unity returns the
            // asset's real type.
            return type.IsAssignableFrom(typeof(TextAsset)) ? new TextAsset(e.data, Path.GetFileNameWithoutExtension(e.path)) : null;
        }

        public Object LoadAsset(string name, Type type)
        {
            foreach (var e in entries)
                if (Matches(e.path, name)) return Load(e, type);
            return null;
        }

        public AssetBundleRequest LoadAssetAsync(string name, Type type)
        {
            var asset = LoadAsset(name, type);
            // The asset is loaded at once and the request is already done when returned, whereas
            // Unity's request finishes on a later frame.
            return new AssetBundleRequest { isDone = true, asset = asset, allAssets = asset != null ? new[] { asset } : new Object[0] };
        }

        public AssetBundleRequest LoadAssetAsync<T>(string name) => LoadAssetAsync(name, typeof(T));

        // A plain Object[], whatever the type asked for, as the engine returns.
        public Object[] LoadAllAssets(Type type)
        {
            return entries.Select(e => Load(e, type)).Where(o => o != null).ToArray();
        }

        public string[] GetAllAssetNames() => entries.Select(e => e.path.ToLowerInvariant()).ToArray();

        /// <summary>
        /// The argument is ignored and loaded assets stay usable, whereas Unity, given true, also
        /// destroys every object loaded from the bundle.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects) { destroyed = true; }
    }

    // Built from the text of a bundle's "AssetBundleManifest" entry: one line per bundle,
    // "name" or "name: dep1 dep2" with the full dependency list.
    public class AssetBundleManifest : Object
    {
        readonly List<string> names = new List<string>();
        readonly Dictionary<string, string[]> dependencies = new Dictionary<string, string[]>();

        internal AssetBundleManifest(string text)
        {
            name = "AssetBundleManifest";
            foreach (var raw in text.Split('\n'))
            {
                var line = raw.Trim();
                if (line.Length == 0) continue;
                var colon = line.IndexOf(':');
                var bundle = (colon < 0 ? line : line.Substring(0, colon)).Trim();
                names.Add(bundle);
                dependencies[bundle] = colon < 0 ? new string[0]
                    : line.Substring(colon + 1).Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            }
        }

        public string[] GetAllAssetBundlesWithVariant() => names.Where(n => n.Contains('.')).ToArray();

        public string[] GetAllDependencies(string assetBundleName) =>
            assetBundleName != null && dependencies.TryGetValue(assetBundleName, out var deps) ? (string[])deps.Clone() : new string[0];
    }
}
