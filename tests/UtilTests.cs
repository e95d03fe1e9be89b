using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using UnityEngine;
using Xunit;

public class UtilTests : EngineTest
{
    const string Key = "000102030405060708090a0b0c0d0e0f";

    [Fact]
    public void BasicCryptoRoundTripsAndRefusesAnotherKey()
    {
        Assert.Equal("a|b|c", BasicCrypto.Decrypt(Key, BasicCrypto.Encrypt(Key, "a|b|c")));
        string text = new string('x', 2000) + "end";
        string packed = BasicCrypto.EncryptEx(Key, text, 16, 16);
        Assert.Equal(text, BasicCrypto.DecryptEx(Key, packed, 16, 16));
        string other = BasicCrypto.GetDefaultKey();
        Assert.ThrowsAny<CryptographicException>(() => BasicCrypto.Decrypt(other, BasicCrypto.Encrypt(Key, "secret")));
    }

    [Fact]
    public void Lz4UtilRoundTripsBytesAndFiles()
    {
        var data = Encoding.UTF8.GetBytes(new string('a', 300) + "tail");
        var packed = LZ4Util.Do(data, true);
        Assert.Equal(new byte[] { 0x30, 0x01, 0, 0 }, packed[..4]);
        Assert.Equal(data, LZ4Util.Do(packed, false));
        Assert.Null(LZ4Util.Do(new byte[0], true));

        string src = Path.Combine(RootDir, "src.bin"), zip = src + ".zip2", back = src + ".back";
        File.WriteAllBytes(src, data);
        LZ4Util.Do(src, zip, true);
        LZ4Util.Do(zip, back, false);
        Assert.Equal(data, File.ReadAllBytes(back));
    }

    [Fact]
    public void LzmaUtilRoundTripsWithProgress()
    {
        var data = new byte[100000];
        new Random(1).NextBytes(data);
        int encodeCalls = 0, decodeCalls = 0, lastOut = 0, outReal = 0;
        var packed = LzmaUtil.Do(data, true, 16, (i, ir, o, or) => encodeCalls++);
        var back = LzmaUtil.Do(packed, false, 0, (i, ir, o, or) => { decodeCalls++; lastOut = o; outReal = or; });
        Assert.Equal(data, back);
        Assert.True(encodeCalls > 1 && decodeCalls > 1);
        Assert.Equal(data.Length, lastOut);
        Assert.Equal(data.Length, outReal);
    }

    [Fact]
    public void BundleScanKeepsTheHashesOfAnOldTwoFieldHashFile()
    {
        string dir = Path.Combine(RootDir, "scan") + "/";
        Directory.CreateDirectory(dir);
        File.WriteAllText(dir + "old", "bundle");
        File.WriteAllText(dir + "old" + AssetBundles.BundleFileUtil.hashSuffix, BasicCrypto.Encrypt(Key, "af1|tt1"));
        var list = new System.Collections.Generic.Dictionary<string, AssetBundles.RemoteBundleInfo>();
        var scan = AssetBundles.DownloadedBundleListCache.CollectDownloadedBundleInfos(list, Key, dir, dir, 0f, 1f);
        while (scan.MoveNext()) { }
        Assert.Equal(new[] { "af1", "tt1", "-" }, new[] { list["old"].af_hash, list["old"].tt_hash, list["old"].md_hash });
    }

    [Fact]
    public void MainThreadUtilRunsQueuedWorkOnTheMainThreadAtTheNextFrame()
    {
        var util = MainThreadUtil.Instance;
        Thread ranOn = null;
        var worker = new Thread(() => util.Queue(() => ranOn = Thread.CurrentThread));
        worker.Start();
        worker.Join();
        Assert.Null(ranOn);
        Engine.RunFrame();
        Assert.Same(util.MainThread, ranOn);

        // A failing item does not cost the rest of its batch.
        bool ranAfter = false;
        util.Queue(() => throw new InvalidOperationException());
        util.Queue(() => ranAfter = true);
        Engine.RunFrame();
        Assert.True(ranAfter);
    }

    [Fact]
    public void ResultInfoLogsAFailingCallback()
    {
        var log = new StringWriter();
        var console = Console.Out;
        Console.SetOut(log);
        UnityEngine.Debug.enabled = true;
        try
        {
            new AssetBundles.ResultInfo<object>(this, "[job]").OnSuccess(x => throw new InvalidOperationException("callback failed"));
        }
        finally
        {
            UnityEngine.Debug.enabled = false;
            Console.SetOut(console);
        }
        Assert.Contains("callback failed", log.ToString());
    }

    [Fact]
    public void UIDisableInStableHidesItsObjectOnAwake()
    {
        var go = new GameObject("panel");
        go.AddComponent<UIDisableInStable>();
        Assert.False(go.activeSelf);
        go.SetActive(true);
        Engine.RunFrame();
        Assert.True(go.activeSelf);
    }

    [Fact]
    public void ReachabilityFollowsTheEngineOnTheMainThreadOnly()
    {
        MainThreadUtil.Instance.ToString();
        Application.internetReachability = NetworkReachability.ReachableViaCarrierDataNetwork;
        Assert.Equal(NetworkReachability.ReachableViaCarrierDataNetwork, InternetReachabilityThreadSafeChecker.InternetReachability);
        Application.internetReachability = NetworkReachability.NotReachable;
        NetworkReachability seen = NetworkReachability.NotReachable;
        var worker = new Thread(() => seen = InternetReachabilityThreadSafeChecker.InternetReachability);
        worker.Start();
        worker.Join();
        Assert.Equal(NetworkReachability.ReachableViaCarrierDataNetwork, seen);
        Application.isPlaying = false;
        Assert.Equal(NetworkReachability.NotReachable, InternetReachabilityThreadSafeChecker.InternetReachability);
    }
}
