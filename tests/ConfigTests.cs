/*
 * Drives BundleConfigManager against the local patch server. WriteConfig places a JSON config
 * under the platform name in lower case at config/config_123.jx, and Fetch starts the manager and
 * runs frames until the callback gives an error or null. The tests check that the server_list
 * entry picked by select_server supplies the host, ports, patch URL and update flags, and that
 * failures and retries reach the callback.
 */
using System;
using System.IO;
using Xunit;

public class ConfigTests : ServerTest
{
    void WriteConfig(string json)
    {
        string dir = Path.Combine(ServerDir, Platform.ToLower(), "config");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "config_123.jx"), json);
    }

    BundleConfig.Settings NewSettings()
    {
        return new BundleConfig.Settings {
            baseUrl = Server.BaseUrl.TrimEnd('/'), version = "1.2.3", position = "Top", language = "EN" };
    }

    Exception Fetch()
    {
        Exception error = null;
        bool done = false;
        BundleConfigManager.Instance.StartManager(NewSettings(), (m, e) => { error = e; done = true; });
        RunUntil(() => done);
        return error;
    }

    /// <summary>
    /// qa has only a patch URL, while live has full details. select_server picks an entry by its
    /// type.
    /// </summary>
    const string Servers = "\"server_list\":[{\"type\":\"qa\",\"detail\":{\"patch_url\":\"http://qa/\"}}," +
        "{\"type\":\"live\",\"detail\":{\"game_server_host\":\"game.local\",\"game_server_port\":7001,\"chat_server_port\":7002," +
        "\"patch_url\":\"http://live/rev1\",\"has_required_update\":true,\"cafe\":false}}]";

    [Fact]
    public void StartManagerResolvesTheSelectedServer()
    {
        WriteConfig("{\"market_url\":\"market://game\",\"select_server\":\"live\"," + Servers + "}");
        Assert.Null(Fetch());
        var config = BundleConfigManager.Instance.Config;
        Assert.Equal("market://game", config.market_url);
        Assert.Equal("game.local", config.game_server_host);
        Assert.Equal(7001, config.game_server_port);
        Assert.Equal(7002, config.chat_server_port);
        Assert.Equal("http://live/rev1", config.patch_url);
        Assert.True(config.has_required_update);
        // Fields that the live entry leaves out keep their defaults.
        Assert.False(config.has_optional_update);
        Assert.Null(config.entry_server_host);
        // The request count shows that the config was fetched once, from this path.
        Assert.Equal(1, Server.RequestCount("/" + Platform.ToLower() + "/config/config_123.jx"));
    }

    [Fact]
    public void MissingConfigOrUnknownServerReachesTheCallback()
    {
        // No config has been written yet, so the fetch fails.
        Assert.NotNull(Fetch());
        WriteConfig("{\"market_url\":\"market://game\",\"select_server\":\"dev\"," + Servers + "}");
        // An unknown select_server fails as well and leaves Config null.
        Assert.NotNull(Fetch());
        Assert.Null(BundleConfigManager.Instance.Config);

        // A callback that retries after the failure hears the retry's outcome.
        Exception retry = new Exception();
        BundleConfigManager.Instance.StartManager(NewSettings(), (m, e) => {
            WriteConfig("{\"market_url\":\"m\",\"select_server\":\"live\"," + Servers + "}");
            m.StartManager(NewSettings(), (m2, e2) => retry = e2);
        });
        // retry starts non-null, so the wait ends only when the nested callback reports no error.
        RunUntil(() => retry == null);
        Assert.Equal("game.local", BundleConfigManager.Instance.Config.game_server_host);
    }
}
