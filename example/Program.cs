// The example plays the engine's part: it sets the Application paths under the folder given on the
// command line, runs frames until each callback has come, and makes the calls that the game makes,
// in the game's order, against the patch server stand-in on 127.0.0.1.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using AssetBundles;
using PatchServerStandIn;
using UnityEngine;

static class Program
{
    static int Main(string[] args)
    {
        // The root comes from the first argument, or else is the folder 'bundle-example' under the
        // temp path, and is made absolute.
        string root = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "bundle-example"));
        // Deleting the whole tree makes every run start from an empty folder, with no build
        // output, server files or local state left by an earlier run.
        if (Directory.Exists(root)) Directory.Delete(root, true);
        Application.persistentDataPath = Path.Combine(root, "persistent");
        Application.temporaryCachePath = Path.Combine(root, "cache");
        Application.dataPath = Path.Combine(root, "data");
        UnityEngine.Debug.enabled = false;

        // The game's build: two bundles, 'ui' depending on 'common', and the manifest bundle.
        string platform = BundleManagerUtility.GetPlatformName();
        string buildDir = Path.Combine(root, "build");
        PatchPacker.MakeBundle(Path.Combine(buildDir, "common"), new Dictionary<string, string> { { "assets/common/palette.txt", "red green blue" } });
        PatchPacker.MakeBundle(Path.Combine(buildDir, "ui"), new Dictionary<string, string> { { "assets/ui/greeting.txt", "Hello from the ui bundle" } });
        // GetPlatformName gives null on a platform it does not list, and Path.Combine throws on
        // null, so on such a platform the example stops here before any server starts.
        PatchPacker.MakeBundle(Path.Combine(buildDir, platform), new Dictionary<string, string> { { "AssetBundleManifest", "common\nui: common" } });
        string serverDir = Path.Combine(root, "server");
        // The packed files go to server/rev1, which is the folder the config below names as
        // patch_url.
        PatchPacker.Pack(buildDir, Path.Combine(serverDir, "rev1"), false);

        // The using block disposes the server on every way out of the try, both return 0 and
        // return 1.
        using (var server = new PatchServer(serverDir))
        {
            server.Start();
            // The config sits under the lower-cased platform folder, and its single 'live' entry,
            // also the selected one, sends the patch URL to BaseUrl plus 'rev1'.
            string configDir = Path.Combine(serverDir, platform.ToLower(), "config");
            Directory.CreateDirectory(configDir);
            File.WriteAllText(Path.Combine(configDir, "config_100.jx"),
                "{\"market_url\":\"market://example\",\"select_server\":\"live\",\"server_list\":[{\"type\":\"live\",\"detail\":{" +
                "\"game_server_host\":\"127.0.0.1\",\"game_server_port\":7000,\"patch_url\":\"" + server.BaseUrl + "rev1\"}}]}");

            try
            {
                Exception configError = null;
                bool configDone = false;
                // BaseUrl ends with '/', as the plain concatenations with 'rev1' show, and the
                // slash is trimmed before it is handed over as baseUrl.
                BundleConfigManager.Instance.StartManager(new BundleConfig.Settings {
                    baseUrl = server.BaseUrl.TrimEnd('/'), version = "1.0.0", position = "", language = ""
                }, (manager, error) => { configError = error; configDone = true; });
                RunUntil(() => configDone);
                Check(configError, "config");
                var config = BundleConfigManager.Instance.Config;
                Console.WriteLine("config: patch_url = " + config.patch_url);

                BundleManager started = null;
                // The patch_url read from the config becomes the download base, so the bundle list
                // and the bundles come from server/rev1.
                BundleManager.Instance.StartManager(new AssetBundles.Settings { baseDownloadingURL = config.patch_url }, m => started = m);
                RunUntil(() => started != null);
                Check(started.Result.Success ? null : started.Result.Exception, "start");
                Console.WriteLine("bundles: " + string.Join(", ", BundleManager.GetAllBundleNames()));

                var stack = new Dictionary<string, RemoteBundleInfo>();
                // StackDownloadEssential is given every bundle name and the empty stack, and
                // Download then takes that same stack.
                BundleManager.Instance.StackDownloadEssential(stack, BundleManager.GetAllBundleNames());
                BundleDownloader downloaded = null;
                BundleManager.Instance.Download("example", stack, d => downloaded = d);
                RunUntil(() => downloaded != null);
                Check(downloaded.Result.Success ? null : downloaded.Result.Exception, "download");
                Console.WriteLine("downloaded: " + downloaded.CompletedBundles.Count + " bundles");

                // A null result is turned into an exception, so a missing asset ends the run with
                // code 1.
                var asset = BundleManager.LoadAsset<TextAsset>("ui", "greeting");
                if (asset == null) throw new Exception("asset 'greeting' not loaded");
                Console.WriteLine("asset: " + asset.text);

                byte[] bytes = null;
                bool fetched = false;
                // The callback can give null bytes, which is checked below rather than trusted.
                WebCacheManager.Instance.GetRemoteBytes(false, server.BaseUrl + "rev1/list.json.zip2", "example/list.json.zip2", b => { bytes = b; fetched = true; });
                RunUntil(() => fetched);
                if (bytes == null) throw new Exception("web cache: no bytes");
                Console.WriteLine("web cache: " + bytes.Length + " bytes");
                return 0;
            }
            catch (Exception e)
            {
                // Timeouts from RunUntil and the wrapped errors from Check all land here, for
                // example 'error: download: ...', and the run returns 1.
                Console.WriteLine("error: " + e.Message);
                return 1;
            }
        }
    }

    /// <summary>
    /// Each pass runs one engine frame, so callbacks handed to the main thread through frame
    /// updates can arrive. The short sleep leaves time to background work, such as HTTP tasks and
    /// decompress threads. After 30 seconds without the flag, RunUntil throws.
    /// </summary>
    static void RunUntil(Func<bool> done)
    {
        var end = DateTime.UtcNow.AddSeconds(30);
        while (!done())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("no callback within 30 s");
            Engine.RunFrame();
            Thread.Sleep(1);
        }
    }

    /// <summary>
    /// A null error means the step succeeded. Otherwise the error is rethrown with the step name as
    /// a prefix and the original kept as the inner exception.
    /// </summary>
    static void Check(Exception error, string step)
    {
        if (error != null) throw new Exception(step + ": " + error.Message, error);
    }
}
