using System.Diagnostics;
using System.Net.Http;

namespace Caldelia.Manager;

/// <summary>
/// Runs Caldelia.Web as a child process of the Manager, logging its output to one file.
/// </summary>
internal sealed class ManagedWebHost : IDisposable
{
    private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(60);
    private static readonly HttpClient Probe = new() { Timeout = TimeSpan.FromSeconds(2) };
    private readonly object _logLock = new();
    private Process? _process;
    private Uri? _baseUri;

    public bool IsRunning => _process is { HasExited: false };

    public int? ProcessId => IsRunning ? _process!.Id : null;

    public Uri? BaseUri => IsRunning ? _baseUri : null;

    public static string ResolveWebHostDirectory(string? configured)
    {
        return System.IO.Path.GetFullPath(string.IsNullOrWhiteSpace(configured) ? AppContext.BaseDirectory : configured);
    }

    /// <summary>
    /// Caldelia.Web.exe where it is there, else <c>dotnet Caldelia.Web.dll</c>.
    /// </summary>
    public static ProcessStartInfo CreateStartInfo(string webHostDirectory)
    {
        var dir = ResolveWebHostDirectory(webHostDirectory);
        var exe = System.IO.Path.Combine(dir, "Caldelia.Web.exe");
        if (System.IO.File.Exists(exe))
            return new ProcessStartInfo(exe) { WorkingDirectory = dir };
        var dll = System.IO.Path.Combine(dir, "Caldelia.Web.dll");
        if (System.IO.File.Exists(dll))
            return new ProcessStartInfo("dotnet", $"\"{dll}\"") { WorkingDirectory = dir };
        throw new System.IO.FileNotFoundException($"Neither Caldelia.Web.exe nor Caldelia.Web.dll was found in {dir}.");
    }

    public string GetLogPath()
    {
        return System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CALDELIA", "Manager", "caldelia-web.log");
    }

    /// <summary>
    /// Starts Caldelia.Web at the normalised URL and returns that URL once it answers HTTP. While
    /// one runs, its URL is returned and nothing is started.
    /// </summary>
    public async Task<string> StartAsync(string webHostDirectory, string appUrl, CancellationToken ct)
    {
        if (IsRunning)
            return _baseUri!.ToString();
        await StopAsync();

        var url = BootstrapSettingsStore.NormalizeAppUrl(appUrl);
        var startInfo = CreateStartInfo(webHostDirectory);
        startInfo.Arguments = $"{startInfo.Arguments} --urls {url}".Trim();
        startInfo.UseShellExecute = false;
        startInfo.CreateNoWindow = true;
        startInfo.RedirectStandardOutput = true;
        startInfo.RedirectStandardError = true;

        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(GetLogPath())!);
        AppendLog($"Starting {startInfo.FileName} {startInfo.Arguments} in {startInfo.WorkingDirectory}");
        var process = new Process { StartInfo = startInfo };
        process.OutputDataReceived += (_, e) => AppendLog(e.Data);
        process.ErrorDataReceived += (_, e) => AppendLog(e.Data);
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        _process = process;
        _baseUri = new Uri(url);

        try
        {
            var deadline = DateTime.UtcNow + StartTimeout;
            while (true)
            {
                if (process.HasExited)
                    throw new InvalidOperationException($"Caldelia.Web exited with code {process.ExitCode} before answering at {url}.");
                try
                {
                    using var response = await Probe.GetAsync(url, ct);
                    return url;
                }
                catch (Exception) when (!ct.IsCancellationRequested)
                {
                }
                if (DateTime.UtcNow > deadline)
                    throw new TimeoutException($"Caldelia.Web did not answer at {url} within {StartTimeout.TotalSeconds:0} seconds.");
                await Task.Delay(250, ct);
            }
        }
        catch
        {
            await StopAsync();
            throw;
        }
    }

    public async Task StopAsync()
    {
        var process = _process;
        _process = null;
        _baseUri = null;
        if (process is null)
            return;
        using (process)
        {
            if (!process.HasExited)
            {
                process.Kill();
                await Task.Run(() => process.WaitForExit());
            }
        }
    }

    public async Task RestartAsync(string webHostDirectory, string appUrl, CancellationToken ct)
    {
        await StopAsync();
        await StartAsync(webHostDirectory, appUrl, ct);
    }

    public void Dispose()
    {
        if (IsRunning)
            _process!.Kill();
        _process?.Dispose();
        _process = null;
    }

    private void AppendLog(string? line)
    {
        if (line is null)
            return;
        lock (_logLock)
            System.IO.File.AppendAllText(GetLogPath(), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}{Environment.NewLine}");
    }
}
