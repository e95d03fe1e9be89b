/*
 * Holds the test bases. EngineTest sets the Application paths once per process, empties the temp
 * root and the BundleTable cache before each test, and destroys the three manager singletons
 * afterwards. RunUntil pumps Engine frames until a condition holds, so callbacks and coroutines
 * run on the test thread. ServerTest adds a PatchServer over ServerDir and helpers that build
 * bundles, pack revisions, start the bundle manager, download a stack and count requests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using AssetBundles;
using PatchServerStandIn;
using UnityEngine;

// Plays the engine's part for the tests. The game's folder helpers cache the Application paths
// for the process, so one set of paths serves every test; each test starts with them empty.
public abstract class EngineTest : IDisposable
{
    /// <summary>
    /// The process id in the folder name keeps test processes that run at the same time apart.
    /// </summary>
    static readonly string Root = Path.Combine(Path.GetTempPath(), "bundle-tests-" + Environment.ProcessId);

    static EngineTest()
    {
        Application.persistentDataPath = Path.Combine(Root, "persistent");
        Application.temporaryCachePath = Path.Combine(Root, "cache");
        Application.dataPath = Path.Combine(Root, "data");
        UnityEngine.Debug.enabled = false;
    }

    protected EngineTest()
    {
        Application.isPlaying = true;
        Application.internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
        // Deleting the whole root clears the persistent, cache, data, build and server folders
        // left by the previous test.
        if (Directory.Exists(Root)) Directory.Delete(Root, true);
        Directory.CreateDirectory(Application.dataPath);
        // Sets BundleTable's private static _table to null through reflection, so a table loaded
        // in one test is not seen by the next.
        typeof(BundleTable).GetField("_table", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
    }

    /// <summary>
    /// Destroys the singletons so that the next test starts with fresh managers. ServerTest stops
    /// its server only after this runs.
    /// </summary>
    public virtual void Dispose()
    {
        BundleManager.DestroyExplicit();
        BundleConfigManager.DestroyExplicit();
        WebCacheManager.DestroyExplicit();
    }

    protected static string RootDir { get { return Root; } }

    /// <summary>
    /// Throws once the time runs out, so a callback that never fires fails the test instead of
    /// hanging it. Sleep(1) keeps the loop from spinning while the server thread works.
    /// </summary>
    protected static void RunUntil(Func<bool> done, int seconds = 20)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("no callback");
            Engine.RunFrame();
            Thread.Sleep(1);
        }
    }
}

// A patch server on 127.0.0.1 serving the revisions packed from the bundles under BuildDir.
public abstract class ServerTest : EngineTest
{
    protected readonly string BuildDir = Path.Combine(RootDir, "build");
    protected readonly string ServerDir = Path.Combine(RootDir, "server");
    protected readonly string Platform = BundleManagerUtility.GetPlatformName();
    protected readonly PatchServer Server;

    protected ServerTest()
    {
        // ServerDir must exist before the server starts serving from it.
        Directory.CreateDirectory(ServerDir);
        Server = new PatchServer(ServerDir);
        Server.Start();
    }

    public override void Dispose()
    {
        base.Dispose();
        Server.Dispose();
    }

    protected void MakeBundle(string name, string assetPath, string text)
    {
        PatchPacker.MakeBundle(Path.Combine(BuildDir, name), new Dictionary<string, string> { { assetPath, text } });
    }

    // common, ui (depending on common), hero.hd and hero.sd, and the manifest bundle.
    protected void MakeGameBundles()
    {
        MakeBundle("common", "assets/common/palette.txt", "red green blue");
        PatchPacker.MakeBundle(Path.Combine(BuildDir, "ui"), new Dictionary<string, string> {
            { "assets/ui/greeting.txt", "hello" }, { "assets/ui/title.txt", "title" } });
        MakeBundle("hero.hd", "assets/hero/model.txt", "hd");
        MakeBundle("hero.sd", "assets/hero/model.txt", "sd");
        // Each manifest line names a bundle, followed after a colon by its dependencies.
        MakeBundle(Platform, "AssetBundleManifest", "common\nui: common\nhero.hd: common\nhero.sd: common");
    }

    /// <summary>
    /// refs maps bundle names to an earlier revision that already holds them.
    /// </summary>
    protected string Publish(bool lzma = false, string revision = "rev1", IDictionary<string, string> refs = null)
    {
        PatchPacker.Pack(BuildDir, Path.Combine(ServerDir, revision), lzma, refs);
        return revision;
    }

    protected BundleManager StartBundles(string revision = "rev1", bool lzma = false, params string[] activeVariants)
    {
        var touch = BundleConfigManager.Instance; // its Init makes the bundle folders, as in the game
        BundleManager started = null;
        // The download URL is the server's base URL with the revision folder appended.
        BundleManager.Instance.StartManager(new AssetBundles.Settings {
            baseDownloadingURL = Server.BaseUrl + revision, useLzmaZip2 = lzma, activeVariants = activeVariants
        }, m => started = m);
        RunUntil(() => started != null);
        return started;
    }

    protected BundleDownloader Download(Dictionary<string, RemoteBundleInfo> stack)
    {
        BundleDownloader done = null;
        BundleManager.Instance.Download("test", stack, d => done = d);
        RunUntil(() => done != null);
        return done;
    }

    protected BundleDownloader DownloadAll()
    {
        var stack = new Dictionary<string, RemoteBundleInfo>();
        BundleManager.Instance.StackDownloadVariant(stack, BundleManager.GetAllBundleNames());
        return Download(stack);
    }

    protected void RestartManager()
    {
        // Only the bundle manager is destroyed. The config manager, the files on disk and the
        // server stay.
        BundleManager.DestroyExplicit();
    }

    protected int Requests(string revision, string file)
    {
        return Server.RequestCount("/" + revision + "/" + file);
    }
}
