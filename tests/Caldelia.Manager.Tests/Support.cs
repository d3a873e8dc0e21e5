/*
 * Helpers shared by the manager tests: finding the repository root, making unique temp folders,
 * picking a free loopback URL, copying the built web host into a temp folder with its settings,
 * writing a shell-script host, and polling a URL until it answers.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;

namespace Caldelia.Manager.Tests;

/// <summary>
/// DisableParallelization stops this collection from running alongside any other, since its tests
/// start processes and change PATH.
/// </summary>
[CollectionDefinition("Processes", DisableParallelization = true)]
public sealed class ProcessesCollection;

internal static class Support
{
    public static string RepoRoot()
    {
        var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        // Climbs from the test binaries to the first folder holding Caldelia.slnx.
        while (!File.Exists(Path.Combine(dir.FullName, "Caldelia.slnx")))
            dir = dir.Parent!;
        return dir.FullName;
    }

    public static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "caldelia-manager-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static string FreeUrl()
    {
        // Binding port 0 lets the OS choose a free port, which is read back and released for the
        // host to take.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return $"http://127.0.0.1:{port}/";
    }

    /// <summary>
    /// A copy of the built Caldelia.Web stand-in in a folder of its own, with a
    /// bootstrap_settings.json that gives it a free App URL.
    /// </summary>
    public static (string Dir, string AppUrl) WebHostFolder()
    {
        // BaseDirectory is the target framework folder, so its parent's name is the build
        // configuration, for example Debug from bin/Debug/net10.0/.
        var config = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent!.Name;
        var built = Path.Combine(RepoRoot(), "stubs", "Caldelia.Web", "bin", config, "net10.0");
        var dir = TempDir();
        foreach (var file in Directory.GetFiles(built, "*", SearchOption.AllDirectories))
        {
            // Each file path starts with the built folder, so the remainder keeps its relative
            // location, subfolders included.
            var target = dir + file.Substring(built.Length);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
        var appUrl = FreeUrl();
        // The saved App URL is a fresh free port, returned so tests can reach the host.
        BootstrapSettingsStore.Save(dir, new BootstrapSettings { AppUrl = appUrl });
        return (dir, appUrl);
    }

    /// <summary>A Caldelia.Web.exe that is a shell script, which Mono starts as one.</summary>
    public static string ScriptWebHostFolder(string script)
    {
        var dir = TempDir();
        var exe = Path.Combine(dir, "Caldelia.Web.exe");
        File.WriteAllText(exe, "#!/bin/sh\n" + script + "\n");
        // The script needs execute permission for the host to start it.
        Process.Start("chmod", $"+x \"{exe}\"")!.WaitForExit();
        return dir;
    }

    public static async Task<string> GetAsync(string url)
    {
        using var http = new HttpClient();
        // Retries every 250 ms; once attempt reaches 240, about a minute of retries, the filter
        // fails and the exception propagates.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                return await http.GetStringAsync(url);
            }
            catch (HttpRequestException) when (attempt < 240)
            {
                await Task.Delay(250);
            }
        }
    }
}
