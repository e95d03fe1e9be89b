/*
 * Checks loading from downloaded bundles. Ready publishes the game bundles plus world (a scene),
 * odd (a folder with a dot) and hud (depending on ui and common), starts with hd active, and
 * downloads everything except hero's variants. The tests load assets and scenes both directly and
 * through trackers, query the stored list, and follow the lock counts and cache collection that
 * decide when a bundle is unloaded. They also cover a Resources BundleTable that overrides bundles
 * and the calls made when not playing.
 */
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

public class LoadTests : ServerTest
{
    BundleManager Ready()
    {
        MakeGameBundles();
        PatchServerStandIn.PatchPacker.MakeBundle(Path.Combine(BuildDir, "world"), new System.Collections.Generic.Dictionary<string, string> {
            { "assets/scenes/town.unity", "scene" } });
        PatchServerStandIn.PatchPacker.MakeBundle(Path.Combine(BuildDir, "odd"), new System.Collections.Generic.Dictionary<string, string> {
            { "assets/odd.v2/readme", "read me" }, { "assets/odd.v2/chart.csv", "1,2" } });
        MakeBundle("hud", "assets/hud/bar.txt", "bar");
        MakeBundle(Platform, "AssetBundleManifest", "common\nui: common\nhero.hd: common\nhero.sd: common\nworld: common\nodd\nhud: ui common");
        Publish();
        var manager = StartBundles("rev1", false, "hd");
        var stack = new System.Collections.Generic.Dictionary<string, AssetBundles.RemoteBundleInfo>();
        // Neither hero variant is in the stack, so loads from hero.hd fail later.
        manager.StackDownloadEssential(stack, new[] { "ui", "common", "world", "odd", "hud" });
        Assert.True(Download(stack).Result.Success);
        return manager;
    }

    [Fact]
    public void AssetsLoadByNameAndAsync()
    {
        var manager = Ready();
        // A short asset name resolves within the bundle, and a synchronous load leaves no lock
        // behind.
        Assert.Equal("hello", BundleManager.LoadAsset<TextAsset>("ui", "greeting").text);
        Assert.Equal("title", ((TextAsset)BundleManager.LoadAsset("ui", "assets/ui/title.txt", typeof(TextAsset))).text);
        Assert.Equal(2, BundleManager.LoadAllAssets<TextAsset>("ui").Length);
        Assert.Equal(new[] { "assets/ui/greeting.txt", "assets/ui/title.txt" }, BundleManager.GetAllAssetNames("ui").OrderBy(n => n));
        Assert.Equal(0, manager.GetLockCount("ui"));

        // The async load holds a lock on ui until it finishes.
        var tracker = BundleManager.LoadAssetAsync("ui", "greeting", typeof(TextAsset));
        Assert.Equal(1, manager.GetLockCount("ui"));
        Object loaded = null;
        // A coroutine on a stub MonoBehaviour waits on the tracker, and RunUntil's frames advance
        // it.
        new GameObject("waiter").AddComponent<Waiter>().StartCoroutine(Wait(tracker, a => loaded = a));
        RunUntil(() => loaded != null);
        Assert.Equal("hello", ((TextAsset)tracker.Asset).text);
        Assert.Equal(0, manager.GetLockCount("ui"));

        // An empty asset name, an unknown bundle and an undownloaded bundle each give null.
        Assert.Null(BundleManager.LoadAsset<TextAsset>("ui", ""));
        Assert.Null(BundleManager.LoadAsset<TextAsset>("nothing", "greeting"));
        Assert.Null(BundleManager.LoadAsset<TextAsset>("hero.hd", "model"));
    }

    class Waiter : MonoBehaviour { }

    static IEnumerator Wait(LoadAssetTracker tracker, System.Action<Object> done)
    {
        yield return tracker;
        done(tracker.Asset);
    }

    [Fact]
    public void QueriesAnswerFromTheStoredList()
    {
        var manager = Ready();
        // hero.xx, an unlisted variant of hero, counts as a bundle, but an unknown name does not.
        Assert.True(BundleManager.IsBundle("hero.xx"));
        Assert.False(BundleManager.IsBundle("nothing"));
        Assert.True(BundleManager.IsBundleExists("ui"));
        // IsBundleExists requires a downloaded file, and hero.hd was never fetched.
        Assert.False(BundleManager.IsBundleExists("hero.hd"));
        Assert.True(BundleManager.IsBundleExists(new[] { "ui", "common" }));
        Assert.False(BundleManager.IsBundleExists(new[] { "ui", "hero.sd" }));
        // Matching ignores case and accepts the full path, the path without extension, the file
        // name, or the file name without extension.
        foreach (var name in new[] { "assets/ui/greeting.txt", "ASSETS/UI/GREETING", "greeting.txt", "Greeting" })
            Assert.True(BundleManager.IsBundleAssetExists("ui", name), name);
        // A prefix of a name does not match.
        Assert.False(BundleManager.IsBundleAssetExists("ui", "greet"));
        // A '.' in a folder name is no extension.
        Assert.True(BundleManager.IsBundleAssetExists("odd", "chart"));
        Assert.False(BundleManager.IsBundleAssetExists("odd", "assets/odd"));
        Assert.True(manager.GetBundleInfo("ui").downloaded);
        Assert.Null(manager.GetBundleInfo("nothing"));
        Assert.Equal(new[] { "common" }, manager.GetDependencies("world"));
    }

    [Fact]
    public void LocksCascadeToDependenciesAndCachesAreCollectedOldestFirst()
    {
        var manager = Ready();
        var meta = new object();
        var ui = manager.Lock("ui", meta);
        var common = manager.Cache("common");
        // common shows no lock count, although ui depends on it and common is cached.
        Assert.Equal(1, manager.GetLockCount("ui"));
        Assert.Equal(0, manager.GetLockCount("common"));
        // Unload leaves both bundles loaded while ui is locked.
        manager.Unload("common", true);
        manager.Unload("ui", true);
        Assert.True(ui && common);
        manager.PrintLockStats();
        // Unlocking with a different meta object leaves the count unchanged.
        manager.Unlock("ui", new object());
        Assert.Equal(1, manager.GetLockCount("ui"));
        manager.Unlock("ui", meta);
        // A second unlock with the same meta leaves the count at zero.
        manager.Unlock("ui", meta);
        Assert.Equal(0, manager.GetLockCount("ui"));

        // The manifest, ui and common are caches now; world and common are used last.
        System.Threading.Thread.Sleep(5);
        Assert.NotNull(manager.Cache("world"));
        // With four caches, a maximum of 4 collects nothing. A maximum of 3 is exceeded, so the
        // oldest are collected down to 2: the manifest and ui go, while common and world stay.
        Assert.Equal(0, manager.CollectCaches(2, 4));
        Assert.Equal(2, manager.CollectCaches(2, 3));
        Assert.False(ui);
        Assert.True(common);
        // Unloading world leaves common as the only cache, and a maximum of zero collects it.
        manager.Unload("world", true);
        Assert.Equal(1, manager.CollectCaches(0, 0));
        Assert.False(common);

        manager.Cache("world");
        manager.Lock("ui");
        // ForceClear drops user locks as well as caches.
        manager.ForceClear();
        Assert.Equal(0, manager.GetLockCount("ui"));
        // ForceClear zeroes the totals, so two fresh caches are within a maximum of two.
        manager.Cache("common");
        manager.Cache("odd");
        Assert.Equal(0, manager.CollectCaches(1, 2));

        // ui's own dependency lock on common lasts while ui is user-locked, whichever of ui's
        // user lock and hud's dependency lock on it comes first or goes first.
        common = manager.Cache("common");
        manager.Lock("ui");
        manager.Lock("hud");
        manager.Unlock("ui");
        manager.Unlock("hud");
        // ui is no longer user-locked, so nothing holds common and it is collected.
        manager.CollectAllCaches();
        Assert.False(common);
        common = manager.Cache("common");
        manager.Lock("hud");
        manager.Lock("ui");
        manager.Unlock("hud");
        manager.CollectAllCaches();
        // ui is still user-locked, so its dependency lock keeps common alive.
        Assert.True(common);
        manager.Unlock("ui");

        // A bundle that fails to load takes no lock, and loads once its file is back.
        string world = AssetBundles.BundleFileUtil.GetRealBundlePath("world");
        // Moving the file away makes the bundle fail to load.
        File.Move(world, world + ".away");
        Assert.Null(manager.Lock("world"));
        Assert.Equal(0, manager.GetLockCount("world"));
        File.Move(world + ".away", world);
        Assert.NotNull(manager.Lock("world"));
    }

    [Fact]
    public void ScenesLoadWithAndWithoutABundle()
    {
        var manager = Ready();
        // A scene loaded from a bundle leaves no lock. The stub SceneManager only records the
        // scene names.
        Assert.True(BundleManager.LoadScene("world", "town", LoadSceneMode.Single));
        Assert.Equal(new[] { "town" }, SceneManager.loadedScenes);
        Assert.Equal(0, manager.GetLockCount("world"));
        // An empty bundle name loads the scene directly, but an unknown bundle gives false.
        Assert.True(BundleManager.LoadScene("", "menu", LoadSceneMode.Additive));
        Assert.False(BundleManager.LoadScene("nothing", "lost", LoadSceneMode.Additive));

        // The async scene load keeps world locked until it is done.
        var tracker = BundleManager.LoadSceneAsync("world", "town2", true);
        Assert.Equal(1, manager.GetLockCount("world"));
        RunUntil(() => tracker.isDone);
        Assert.Equal(0, manager.GetLockCount("world"));
        // Without a bundle, the returned operation is already done here.
        Assert.True(BundleManager.LoadSceneAsync("", "menu2", true).isDone);
        Assert.Equal(new[] { "town", "menu", "town2", "menu2" }, SceneManager.loadedScenes);
    }

    [Fact]
    public void BundleTableInResourcesWinsOverDownloadedBundles()
    {
        var manager = Ready();
        string resources = Path.Combine(Application.dataPath, "Resources");
        Directory.CreateDirectory(Path.Combine(resources, "builtin"));
        // The table maps bundle names to asset names that are shipped under Resources in a folder
        // named after the bundle.
        File.WriteAllText(Path.Combine(resources, "BundleTable.txt"), "{\"builtin\":[\"intro\"],\"ui\":[\"greeting\"]}");
        File.WriteAllText(Path.Combine(resources, "builtin", "intro.txt"), "built in");
        Directory.CreateDirectory(Path.Combine(resources, "ui"));
        File.WriteAllText(Path.Combine(resources, "ui", "greeting.txt"), "shipped hello");

        // ui's greeting comes from Resources even though ui is also downloaded.
        Assert.Equal("shipped hello", BundleManager.LoadAsset<TextAsset>("ui", "greeting").text);
        Assert.Equal("built in", ((TextAsset)BundleManager.LoadAssetAsync("builtin", "intro", typeof(TextAsset)).Asset).text);
        Assert.Equal(new[] { "intro" }, BundleManager.GetAllAssetNames("builtin"));
        Assert.True(BundleManager.IsBundle("builtin"));
        Assert.True(BundleManager.IsBundleAssetExists("builtin", "INTRO"));
        // While the table exists, only its bundles are listed.
        Assert.Equal(new[] { "builtin", "ui" }, BundleManager.GetAllBundleNames().OrderBy(n => n));
        var intro = BundleManager.LoadAsset<TextAsset>("builtin", "intro");
        // UnloadAsset on a table bundle destroys the asset already loaded from it.
        BundleManager.UnloadAsset("builtin", true);
        Assert.False(intro);
        // A bundle missing from the table still loads from the downloaded file and leaves no lock.
        Assert.Equal("red green blue", BundleManager.LoadAsset<TextAsset>("common", "palette").text);
        Assert.Equal(0, manager.GetLockCount("common"));
    }

    [Fact]
    public void WithoutBundleTableCallsFallThroughAndNotPlayingCreatesNoManager()
    {
        // With no table file, BundleTable lists nothing.
        Assert.Empty(BundleTable.GetAssetBundleNames());
        Assert.False(BundleTable.ContainsBundle("ui"));
        // Once not playing, each call gives null or false and no manager instance is created.
        Application.isPlaying = false;
        Assert.Null(BundleManager.LoadAsset<TextAsset>("ui", "greeting"));
        Assert.Null(BundleManager.LoadAssetAsync("ui", "greeting", typeof(TextAsset)));
        Assert.Null(BundleManager.GetAllBundleNames());
        Assert.False(BundleManager.IsBundle("ui"));
        Assert.False(BundleManager.LoadScene("world", "town", LoadSceneMode.Single));
        Assert.Null(BundleManager.Instance);
        Assert.False(BundleManager.HasInstance);
    }
}
