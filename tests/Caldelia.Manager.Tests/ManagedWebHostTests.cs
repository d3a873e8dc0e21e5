/*
 * Runs a copy of the built Caldelia.Web from Support.WebHostFolder through ManagedWebHost. It
 * checks the URL, process id and log across start, a repeated start, restart and stop. A second
 * test checks the errors for a folder with no host and for a host that exits at once.
 */
using System.Diagnostics;

namespace Caldelia.Manager.Tests;

[Collection("Processes")]
public sealed class ManagedWebHostTests
{
    [Fact]
    public async Task StartsRestartsAndStopsCaldeliaWeb()
    {
        var (dir, _) = Support.WebHostFolder();
        var url = Support.FreeUrl();
        using var host = new ManagedWebHost();

        // The address goes in without scheme or slash and comes back as a full URL.
        var started = await host.StartAsync(dir, url.Replace("http://", "").TrimEnd('/'), CancellationToken.None);
        var pid = host.ProcessId;

        Assert.Equal(url, started);
        Assert.True(host.IsRunning);
        Assert.Equal(new Uri(url), host.BaseUri);
        Assert.Contains("\"isInitialSetupComplete\":false", await Support.GetAsync(url));
        // A start while already running returns the current URL and keeps the same process,
        // ignoring the new address.
        Assert.Equal(url, await host.StartAsync(dir, "127.0.0.1:1", CancellationToken.None));
        Assert.Equal(pid, host.ProcessId);

        await host.RestartAsync(dir, url, CancellationToken.None);
        Assert.NotEqual(pid, host.ProcessId);
        var restarted = Process.GetProcessById(host.ProcessId!.Value);

        await host.StopAsync();
        Assert.Equal((false, null, null), (host.IsRunning, host.ProcessId, host.BaseUri));
        // The restarted process must really exit within ten seconds, not just be dropped by the
        // host.
        Assert.True(restarted.WaitForExit(10000));
        Assert.Contains("--urls " + url, File.ReadAllText(host.GetLogPath()));
        Directory.Delete(dir, true);
    }

    [Fact]
    public async Task MissingOrFailingCaldeliaWebThrows()
    {
        using var host = new ManagedWebHost();
        var empty = Support.TempDir();

        var missing = await Assert.ThrowsAsync<FileNotFoundException>(() => host.StartAsync(empty, "127.0.0.1:5999", CancellationToken.None));
        Assert.Contains("Caldelia.Web.exe", missing.Message);
        Assert.Contains("Caldelia.Web.dll", missing.Message);
        Assert.Contains(empty, missing.Message);

        var failing = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            host.StartAsync(Support.ScriptWebHostFolder("echo bad settings >&2; exit 3"), Support.FreeUrl(), CancellationToken.None));
        Assert.Contains("exited with code 3", failing.Message);
        Assert.False(host.IsRunning);
    }
}
