using TalkRemind_WPF.Services;
using Xunit;

namespace Program.Tests;

[Collection("Backend")]
public class UrlShortcutBackendTests(BackendFixture fx)
{
    [Fact]
    public async Task Url_shortcut_is_added_renamed_and_deleted_for_its_owner_only()
    {
        var s = await fx.NewUserAsync();
        var added = await s.AddUrlShortcutAsync("Docs", "https://example.com/docs");
        Assert.False(string.IsNullOrEmpty(added.Id));

        await s.UpdateUrlShortcutAsync(added.Id, "Manual", "https://example.com/manual");
        var one = Assert.Single(await s.LoadUrlShortcutsAsync());
        Assert.Equal((added.Id, "Manual", "https://example.com/manual"), (one.Id, one.Name, one.Url));

        var other = await fx.NewUserAsync();
        Assert.Empty(await other.LoadUrlShortcutsAsync());

        await s.DeleteUrlShortcutAsync(added.Id);
        Assert.Empty(await s.LoadUrlShortcutsAsync());
    }
}

public class PanelsTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "panels-tests-" + Guid.NewGuid().ToString("N"));

    public PanelsTests() => Directory.CreateDirectory(_dir);
    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void Db_server_list_is_saved_and_loaded_in_order()
    {
        var path = Path.Combine(_dir, "sub", "db_servers.json");
        Assert.Empty(DbIpService.LoadServers(path));

        DbIpService.SaveServers(path, [new DbServer { Name = "개발", Ip = "10.0.0.1" }, new DbServer { Name = "운영", Ip = "10.0.0.2" }]);
        Assert.Equal([("개발", "10.0.0.1"), ("운영", "10.0.0.2")], DbIpService.LoadServers(path).Select(s => (s.Name, s.Ip)));
    }

    [Fact]
    public void Current_db_ip_is_read_from_and_written_to_the_hosts_entry()
    {
        var hosts = Path.Combine(_dir, "hosts");
        File.WriteAllText(hosts, "# 10.9.9.9 dbhost\r\n10.0.0.1\tdbhost db-alias # main\r\n127.0.0.1 localhost\r\n");
        Assert.Equal("10.0.0.1", DbIpService.ReadCurrentIp(hosts, "DBHOST"));

        Assert.True(DbIpService.WriteCurrentIp(hosts, "dbhost", "10.0.0.2"));
        Assert.Equal("10.0.0.2", DbIpService.ReadCurrentIp(hosts, "dbhost"));
        Assert.Equal("# 10.9.9.9 dbhost\r\n10.0.0.2\tdbhost db-alias # main\r\n127.0.0.1 localhost\r\n", File.ReadAllText(hosts));
    }

    [Fact]
    public void Missing_hosts_entry_is_appended_and_no_host_name_changes_nothing()
    {
        var hosts = Path.Combine(_dir, "hosts");
        File.WriteAllText(hosts, "127.0.0.1 localhost\n");
        Assert.Equal("", DbIpService.ReadCurrentIp(hosts, "dbhost"));

        Assert.True(DbIpService.WriteCurrentIp(hosts, "dbhost", "10.0.0.3"));
        Assert.Equal("127.0.0.1 localhost\n10.0.0.3\tdbhost\n", File.ReadAllText(hosts));

        Assert.False(DbIpService.WriteCurrentIp(hosts, "", "10.0.0.4"));
        Assert.Equal("", DbIpService.ReadCurrentIp(hosts, ""));
    }

    [Fact]
    public void Shell_icon_preset_ids_normalise_to_the_catalog_spelling_or_none()
    {
        Assert.Equal("server", ShellShortcutIconCatalog.NormalizePresetId(" Server "));
        Assert.Equal("opencode_icon_black_50", ShellShortcutIconCatalog.NormalizePresetId("OPENCODE_ICON_BLACK_50"));
        Assert.Equal("", ShellShortcutIconCatalog.NormalizePresetId(null));
        Assert.Equal("", ShellShortcutIconCatalog.NormalizePresetId("no-such-icon"));
    }
}
