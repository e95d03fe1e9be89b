/*
 * Tests the bundle manager against a local patch server. Each test builds bundles under BuildDir
 * and packs them into a revision folder with Publish. It then starts the manager on that revision
 * and checks the manager's answers, the files it leaves on disk and the request counts the server
 * kept. StartBundles and Download run engine frames until their callbacks fire, so every check
 * follows a finished operation. RestartManager destroys the singleton but keeps the files, which
 * lets a test see what survives a restart.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AssetBundles;
using Xunit;

public class BundleManagerTests : ServerTest
{
    static string RealPath(string bundle) { return BundleFileUtil.GetRealBundlePath(bundle); }

    /// <summary>
    /// Returns what StackDownloadEssential would still fetch for the names. An empty result means
    /// the bundles and their dependencies are already held.
    /// </summary>
    Dictionary<string, RemoteBundleInfo> Essential(params string[] names)
    {
        var stack = new Dictionary<string, RemoteBundleInfo>();
        BundleManager.Instance.StackDownloadEssential(stack, names);
        return stack;
    }

    [Fact]
    public void StartReadsTheListDownloadsTheManifestAndMapsDependencies()
    {
        MakeGameBundles();
        Publish();
        Server.AcceptRanges = "none"; // fresh downloads need no ranges
        var manager = StartBundles();
        Assert.True(manager.Result.Success);
        // By default only the four content bundles are listed. The manifest bundle, named after
        // the platform, appears only when true is passed.
        Assert.Equal(new[] { "common", "hero.hd", "hero.sd", "ui" }, BundleManager.GetAllBundleNames().OrderBy(n => n));
        Assert.Contains(Platform, BundleManager.GetAllBundleNames(true));
        // Start downloads the manifest bundle, but content bundles stay undownloaded until they
        // are asked for.
        Assert.True(manager.GetBundleInfo(Platform).downloaded);
        Assert.False(manager.GetBundleInfo("ui").downloaded);
        Assert.Equal(new[] { "common" }, manager.GetDependencies("ui"));
        // A bundle without dependencies gives null rather than an empty array.
        Assert.Null(manager.GetDependencies("common"));
        Assert.Equal(1, Requests("rev1", Platform + ".zip2"));
        Assert.True(DownloadedBundleListCache.Exists());
    }

    [Fact]
    public void StartFailsWithoutServerListOrManifest()
    {
        MakeGameBundles();
        // Nothing has been published yet, so start reports failure with an exception.
        var manager = StartBundles();
        Assert.False(manager.Result.Success);
        Assert.NotNull(manager.Result.Exception);

        // Removing the platform bundle from the build publishes a revision with no manifest.
        File.Delete(Path.Combine(BuildDir, Platform));
        Publish();
        RestartManager();
        manager = StartBundles();
        Assert.False(manager.Result.Success);
        Assert.Contains("No manifest", manager.Result.Exception.Message);

        // A platform bundle without an AssetBundleManifest asset fails with a different message
        // from a missing manifest.
        MakeBundle(Platform, "other", "no manifest asset");
        Publish();
        RestartManager();
        Assert.Contains("No AssetBundleManifest", StartBundles().Result.Exception.Message);

        // A start that failed on the manifest download can be tried again.
        MakeGameBundles();
        Publish();
        // Moving the manifest archive off the server makes the first start fail at the manifest
        // download. Moving it back lets the next start succeed.
        File.Move(Path.Combine(ServerDir, "rev1", Platform + ".zip2"), Path.Combine(RootDir, "manifest.zip2"));
        RestartManager();
        Assert.False(StartBundles().Result.Success);
        File.Move(Path.Combine(RootDir, "manifest.zip2"), Path.Combine(ServerDir, "rev1", Platform + ".zip2"));
        Assert.True(StartBundles().Result.Success);
        Assert.True(StartBundles().Result.Success); // and once more after it started

        RestartManager();
        Publish();
        UnityEngine.Application.internetReachability = UnityEngine.NetworkReachability.NotReachable;
        manager = StartBundles();
        Assert.False(manager.Result.Success);
        Assert.Contains("Unable to reach internet", manager.Result.Exception.Message);

        RestartManager();
        UnityEngine.Application.internetReachability = UnityEngine.NetworkReachability.ReachableViaLocalAreaNetwork;
        // With the server gone, start still fails even though the network is reported reachable.
        Server.Dispose();
        manager = StartBundles();
        Assert.False(manager.Result.Success);
        Assert.NotNull(manager.Result.Exception);
    }

    [Fact]
    public void DownloadFetchesDecompressesAndVerifiesTheStack()
    {
        MakeGameBundles();
        Publish();
        // Only sd is active, so a request for hero.hd resolves to hero.sd, and ui pulls in common
        // as its dependency.
        var manager = StartBundles("rev1", false, "sd");
        var stack = Essential("ui", "hero.hd");
        Assert.Equal(new[] { "common", "hero.sd", "ui" }, stack.Keys.OrderBy(n => n));

        var downloader = Download(stack);
        Assert.True(downloader.Result.Success);
        Assert.Equal(3, downloader.CompletedBundles.Count);
        foreach (var info in stack.Values)
        {
            Assert.True(info.downloaded);
            Assert.Equal(info.md_hash, BundleFileUtil.GetMD5Hash(RealPath(info.bundleName)));
            Assert.True(File.Exists(RealPath(info.bundleName) + BundleFileUtil.hashSuffix));
            var progress = downloader.ProgressMap[info];
            // For each bundle, the required and the finished amounts agree in both the download
            // phase and the decompress phase.
            Assert.Equal(progress.downloadRequired, progress.downloadProgress);
            Assert.Equal(progress.decompressRequired, progress.decompressProgress);
        }
        // No temporary file is left once the bundles are in place.
        Assert.Empty(Directory.GetFiles(BundleFileUtil.GetTempBundleDir()));
        Assert.True(DownloadedBundleListCache.Exists());
        Assert.Empty(Essential("ui"));
        var check = new Dictionary<string, RemoteBundleInfo>();
        // The MD5 check stack counts ui and common even though both are already downloaded.
        manager.StackCheckMd5Essential(check, "ui");
        Assert.Equal(2, check.Count);

        var variants = new Dictionary<string, RemoteBundleInfo>();
        // For hero.sd the variant stack gives only hero.hd, the other variant of hero.
        manager.StackDownloadVariant(variants, "hero.sd");
        Assert.Equal(new[] { "hero.hd" }, variants.Keys);
    }

    [Fact]
    public void LzmaListsAndReferencedRevisionsDownload()
    {
        MakeGameBundles();
        // rev1 holds every bundle. rev2 changes ui and points the other three bundles back at rev1
        // through refs.
        Publish(true, "rev1");
        MakeBundle("ui", "assets/ui/greeting.txt", "hello again");
        Publish(true, "rev2", new Dictionary<string, string> { { "common", "rev1" }, { "hero.hd", "rev1" }, { "hero.sd", "rev1" } });
        Assert.True(StartBundles("rev2", true).Result.Success);
        Assert.True(DownloadAll().Result.Success);
        // A referenced bundle is fetched once, from the revision it names, and ui is fetched from
        // rev2 only.
        Assert.Equal(1, Requests("rev1", "common.zip2"));
        Assert.Equal(1, Requests("rev2", "ui.zip2"));
        Assert.Equal(0, Requests("rev1", "ui.zip2"));
    }

    [Fact]
    public void BrokenZip2OrWrongMd5FailsAndLeavesNoBundle()
    {
        MakeGameBundles();
        Publish();
        // These bytes replace common's archive, so common cannot be unpacked.
        File.WriteAllBytes(Path.Combine(ServerDir, "rev1", "common.zip2"), new byte[] { 0xff, 0xff, 0, 0, 1, 2, 3 });
        var bundle = File.ReadAllBytes(Path.Combine(BuildDir, "ui"));
        // ui is packed again after one byte is flipped, so it unpacks but no longer matches its
        // listed MD5.
        bundle[bundle.Length / 2] ^= 0x55;
        File.WriteAllBytes(Path.Combine(ServerDir, "rev1", "ui.zip2"), LZ4Util.Do(bundle, true));
        StartBundles();

        foreach (var name in new[] { "common", "ui" })
        {
            // Each bundle is downloaded on its own, so one failure cannot hide the other.
            var stack = new Dictionary<string, RemoteBundleInfo> { { name, BundleManager.Instance.GetBundleInfo(name) } };
            var downloader = Download(stack);
            Assert.False(downloader.Result.Success);
            Assert.False(File.Exists(RealPath(name)));
            Assert.False(File.Exists(RealPath(name) + BundleFileUtil.hashSuffix));
            Assert.False(stack[name].downloaded);
        }
    }

    [Fact]
    public void RestartKeepsDownloadedBundlesAndDropsChangedOnes()
    {
        MakeGameBundles();
        Publish();
        StartBundles();
        DownloadAll();
        RestartManager();
        // The second start reads the stored list and finds ui downloaded. The single request count
        // shows that ui was not fetched again.
        Assert.True(StartBundles().Result.Success);
        Assert.True(BundleManager.Instance.GetBundleInfo("ui").downloaded);
        Assert.Empty(Essential("ui", "hero.sd"));
        Assert.Equal(1, Requests("rev1", "ui.zip2"));

        // Even without the downloaded-list cache, the bundle files on disk are recognized at the
        // next start.
        DownloadedBundleListCache.Delete();
        RestartManager();
        StartBundles();
        Assert.True(BundleManager.Instance.GetBundleInfo("common").downloaded);
        Assert.Empty(Essential("ui"));

        // rev2 changes ui, drops hero.hd and publishes a manifest that no longer lists hero.hd.
        MakeBundle("ui", "assets/ui/greeting.txt", "changed");
        File.Delete(Path.Combine(BuildDir, "hero.hd"));
        MakeBundle(Platform, "AssetBundleManifest", "common\nui: common\nhero.sd: common");
        Publish(false, "rev2");
        RestartManager();
        StartBundles("rev2");
        // Starting on rev2 deletes the changed bundle and the dropped one, and keeps common, which
        // is unchanged.
        Assert.False(File.Exists(RealPath("ui")));
        Assert.False(File.Exists(RealPath("hero.hd")));
        Assert.True(File.Exists(RealPath("common")));
        Assert.Equal(new[] { "ui" }, Essential("ui").Keys);
        Assert.True(DownloadAll().Result.Success);
        Assert.Equal(1, Requests("rev2", "ui.zip2"));
    }

    [Fact]
    public void PartialDownloadsResumeAndObsoleteOnesAreDropped()
    {
        MakeGameBundles();
        Publish();
        StartBundles();
        var common = BundleManager.Instance.GetBundleInfo("common");
        var ui = BundleManager.Instance.GetBundleInfo("ui");
        var hero = BundleManager.Instance.GetBundleInfo("hero.sd");
        // Leaves what an interrupted download would leave: the first half of the archive, or all
        // of it, at the bundle's temp path, plus a resume file holding the name and compressed
        // size. spoil flips byte 5, so a resumed file cannot verify.
        string WritePartial(RemoteBundleInfo info, bool spoil, bool whole = false)
        {
            var zip2 = File.ReadAllBytes(Path.Combine(ServerDir, "rev1", info.bundleName + ".zip2"));
            var part = zip2.Take(whole ? zip2.Length : zip2.Length / 2).ToArray();
            if (spoil) part[5] ^= 0x55;
            string temp = BundleFileUtil.GetTempBundlePath(info.af_hash, info.md_hash);
            File.WriteAllBytes(temp, part);
            File.WriteAllLines(temp + BundleFileUtil.resumeSuffix, new[] { info.bundleName, info.compressedSize.ToString() });
            return temp;
        }

        WritePartial(common, false);
        // The intact first half is completed by a ranged request and then verifies.
        Assert.True(Download(new Dictionary<string, RemoteBundleInfo> { { "common", common } }).Result.Success);
        // A whole file held already is answered 416 with its own length, and counts as complete.
        WritePartial(hero, false, true);
        Assert.True(Download(new Dictionary<string, RemoteBundleInfo> { { "hero.sd", hero } }).Result.Success);
        // A spoiled first half shows that the rest was appended to it rather than fetched whole.
        WritePartial(ui, true);
        Assert.False(Download(new Dictionary<string, RemoteBundleInfo> { { "ui", ui } }).Result.Success);

        // This name matches no bundle's hashes, so the next start removes the file and its resume
        // file.
        string obsolete = BundleFileUtil.GetTempBundleDir() + "0ld-0ld";
        File.WriteAllBytes(obsolete, new byte[10]);
        File.WriteAllLines(obsolete + BundleFileUtil.resumeSuffix, new[] { "ui", "100" });
        RestartManager();
        StartBundles();
        Assert.False(File.Exists(obsolete));
        Assert.False(File.Exists(obsolete + BundleFileUtil.resumeSuffix));
    }

    [Fact]
    public void RemapVariantNamePrefersTheActiveRankAndKeepsItsAnswer()
    {
        MakeGameBundles();
        Publish();
        // Variants are ranked in activeVariants order, here sd first and then hd.
        var manager = StartBundles("rev1", false, "sd", "hd");
        Assert.Equal("hero.sd", manager.RemapVariantName("hero.hd"));
        // Changing activeVariants on the running manager leaves the answer for hero.hd at hero.sd.
        manager.Settings.activeVariants = new[] { "hd" };
        Assert.Equal("hero.sd", manager.RemapVariantName("hero.hd"));
        // A name without a variant maps to itself, and the bare base name hero gives null.
        Assert.Equal("ui", manager.RemapVariantName("ui"));
        Assert.Null(manager.RemapVariantName("hero"));

        RestartManager();
        // xx is not a listed variant, so hero.sd maps to hero.hd, the other variant that exists.
        manager = StartBundles("rev1", false, "xx");
        Assert.Equal("hero.hd", manager.RemapVariantName("hero.sd"));
    }
}
