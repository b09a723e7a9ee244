using Npgsql;
using TalkRemind_WPF;
using TalkRemind_WPF.Models;
using TalkRemind_WPF.Services;
using Xunit;

namespace Program.Tests;

/// <summary>The main window's UI-free pieces: URL check before opening a browser, the CPU/RAM chip's snapshot.</summary>
public class MainTests
{
    [Theory]
    [InlineData("https://redmine.example.com/issues/12", true)]
    [InlineData("http://10.0.0.5:3000/issues/7", true)]
    [InlineData("javascript:alert(1)", false)]
    [InlineData("file:///C:/Windows/System32/calc.exe", false)]
    [InlineData("/issues/12", false)]
    [InlineData("", false)]
    public void Only_absolute_http_urls_are_opened(string url, bool safe)
        => Assert.Equal(safe, UrlSafety.IsSafeHttpUrl(url));

    [Fact]
    public async Task Performance_snapshot_reports_cpu_percent_and_used_memory_within_total()
    {
        var service = new PerfMonitorService();
        var got = new TaskCompletionSource<PerfSnapshot>();
        service.SnapshotUpdated += s => got.TrySetResult(s);
        service.Start();
        try
        {
            var snap = await got.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.InRange(snap.CpuPercent, 0f, 100f);
            Assert.True(snap.MemoryTotalMb > 0);
            Assert.InRange(snap.MemoryUsedMb, 1f, snap.MemoryTotalMb);
        }
        finally { service.Stop(); }
    }
}

/// <summary>The update check against releases in the stand-in backend's app_version table.</summary>
[Collection("Backend")]
public class UpdateCheckTests(BackendFixture fx)
{
    private int _minutes;

    /// <summary>Publishes a release the way the release process does (a row in app_version, newest by created_at).</summary>
    private async Task PublishAsync(string version, bool urgent)
    {
        await using var c = new NpgsqlConnection(fx.ConnectionString);
        await c.OpenAsync();
        await using var cmd = new NpgsqlCommand(
            "insert into public.app_version (version, notes, is_urgent, download_url, created_at) " +
            "values (@v, @n, @u, @url, now() + make_interval(mins => @m))", c);
        cmd.Parameters.AddWithValue("v", version);
        cmd.Parameters.AddWithValue("n", "• 수정 A, 수정 B");
        cmd.Parameters.AddWithValue("u", urgent);
        cmd.Parameters.AddWithValue("url", $"https://downloads.example.com/Devez-{version}-setup.exe");
        cmd.Parameters.AddWithValue("m", ++_minutes);
        await cmd.ExecuteNonQueryAsync();
    }

    [Fact]
    public async Task Update_is_offered_only_for_a_newer_release_and_keeps_its_urgency()
    {
        var previous = System.Windows.Application.Current;
        System.Windows.Application.Current = new App { Supabase = await fx.NewUserAsync() };
        try
        {
            await CheckReleasesAsync();
        }
        finally { System.Windows.Application.Current = previous; }
    }

    private async Task CheckReleasesAsync()
    {
        var installed = typeof(UpdateService).Assembly.GetName().Version!;

        await PublishAsync($"{installed.Major}.{installed.Minor}.{Math.Max(installed.Build, 0)}", urgent: false);
        Assert.Null(await UpdateService.CheckAsync());

        var newer = $"{installed.Major + 1}.0.0";
        await PublishAsync(newer, urgent: false);
        var info = await UpdateService.CheckAsync();
        Assert.NotNull(info);
        Assert.Equal(newer, info.Version);
        Assert.False(info.IsUrgent);
        Assert.Equal($"Devez-{newer}-setup.exe", info.FileName);
        Assert.Equal("• 수정 A, 수정 B", info.Notes);

        await PublishAsync($"{installed.Major + 2}.0.0", urgent: true);
        Assert.True((await UpdateService.CheckAsync())!.IsUrgent);
    }
}
