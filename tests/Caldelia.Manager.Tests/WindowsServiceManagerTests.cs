/*
 * Exercises WindowsServiceManager through the sc command found first on PATH under stubs/sc, with
 * service state kept in a fresh folder named by SC_STATE_DIR. One test takes a service through
 * install, start, stop, restart, a repeated install and uninstall, checking GetStatus after each
 * step. Another checks the error text when the service was never installed.
 */
using System.ServiceProcess;

namespace Caldelia.Manager.Tests;

/// <summary>Runs through the sc.exe stand-in in stubs/sc, put first on PATH.</summary>
[Collection("Processes")]
public sealed class WindowsServiceManagerTests : IDisposable
{
    private readonly string _path = Environment.GetEnvironmentVariable("PATH") ?? "";

    public WindowsServiceManagerTests()
    {
        // PATH and SC_STATE_DIR are process-wide, so each test sets them here and Dispose restores
        // PATH and clears the state folder variable.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Support.RepoRoot(), "stubs", "sc") + Path.PathSeparator + _path);
        Environment.SetEnvironmentVariable("SC_STATE_DIR", Support.TempDir());
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("PATH", _path);
        Environment.SetEnvironmentVariable("SC_STATE_DIR", null);
    }

    [Fact]
    public async Task InstallsStartsStopsAndUninstallsTheService()
    {
        var (dir, appUrl) = Support.WebHostFolder();
        // A fresh state folder means no service exists yet, so the status is null.
        Assert.Null(WindowsServiceManager.GetStatus());

        await WindowsServiceManager.InstallAsync(dir);
        Assert.Equal(ServiceControllerStatus.Stopped, WindowsServiceManager.GetStatus());

        await WindowsServiceManager.StartAsync();
        Assert.Equal(ServiceControllerStatus.Running, WindowsServiceManager.GetStatus());
        // Beyond the Running status, the web app must answer on the App URL written by
        // WebHostFolder.
        Assert.Contains("\"state\":", await Support.GetAsync(appUrl));

        await WindowsServiceManager.StopAsync();
        Assert.Equal(ServiceControllerStatus.Stopped, WindowsServiceManager.GetStatus());
        await WindowsServiceManager.RestartAsync();
        Assert.Equal(ServiceControllerStatus.Running, WindowsServiceManager.GetStatus());

        var again = await Assert.ThrowsAsync<InvalidOperationException>(() => WindowsServiceManager.InstallAsync(dir));
        // Installing over an existing service fails, and the message carries sc's error code.
        Assert.Contains("1073", again.Message);

        await WindowsServiceManager.UninstallAsync();
        Assert.Null(WindowsServiceManager.GetStatus());
        Directory.Delete(dir, true);
    }

    [Fact]
    public async Task CommandsOnAMissingServiceFailWithScOutput()
    {
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => WindowsServiceManager.StartAsync());

        Assert.Contains("FAILED 1060", ex.Message);
        Assert.Contains("does not exist as an installed service", ex.Message);
    }
}
