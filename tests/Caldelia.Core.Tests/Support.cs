/*
 * Shared test helpers: a loopback HTTP server that records each request and replies with the
 * status and JSON a callback picks, a scope that sets environment variables and restores them, and
 * Ed25519 keys that can be exported for the broker client's settings. Tests that use EnvScope
 * belong to the Environment collection, which runs one test at a time.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using NSec.Cryptography;

namespace Caldelia.Core.Tests;

/// <summary>Tests that set environment variables run in this collection, one at a time.</summary>
[CollectionDefinition("Environment", DisableParallelization = true)]
public sealed class EnvironmentCollection;

public sealed record RecordedRequest(string Method, string PathAndQuery, string Body, WebHeaderCollection Headers);

/// <summary>An HTTP server on 127.0.0.1 that records each request and answers from a function.</summary>
public sealed class LoopbackServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly List<RecordedRequest> _requests = new();

    public LoopbackServer(Func<RecordedRequest, (int Status, string Json)> answer)
    {
        // Binding a TcpListener to port 0 lets the OS pick a free port, which is read and then
        // released for HttpListener to take.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        BaseUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext ctx;
                // GetContextAsync throws once Dispose closes the listener, and that ends the loop.
                try { ctx = await _listener.GetContextAsync(); }
                catch { return; }
                var body = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
                var request = new RecordedRequest(ctx.Request.HttpMethod, ctx.Request.RawUrl ?? "", body, (WebHeaderCollection)ctx.Request.Headers);
                lock (_requests) _requests.Add(request);
                var (status, json) = answer(request);
                var bytes = Encoding.UTF8.GetBytes(json);
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = "application/json";
                await ctx.Response.OutputStream.WriteAsync(bytes);
                ctx.Response.Close();
            }
        });
    }

    public string BaseUrl { get; }

    public List<RecordedRequest> Requests
    {
        // Returns a copy taken under the lock, since the loop may still be adding requests.
        get { lock (_requests) return _requests.ToList(); }
    }

    /// <summary>
    /// A path passed here should end with a slash, so relative request URIs are appended rather
    /// than replacing its last segment.
    /// </summary>
    public HttpClient Client(string path = "") => new() { BaseAddress = new Uri(BaseUrl + path) };

    public void Dispose() => _listener.Close();
}

/// <summary>Sets environment variables and puts the old values back on dispose.</summary>
public sealed class EnvScope : IDisposable
{
    private readonly Dictionary<string, string?> _old = new();

    public EnvScope(params (string Name, string? Value)[] vars)
    {
        foreach (var (name, value) in vars)
        {
            // The old value may be null; restoring null removes the variable again.
            _old[name] = Environment.GetEnvironmentVariable(name);
            Environment.SetEnvironmentVariable(name, value);
        }
    }

    public void Dispose()
    {
        foreach (var (name, value) in _old)
            Environment.SetEnvironmentVariable(name, value);
    }
}

public static class SigningKeys
{
    /// <summary>A new Ed25519 key whose private half can be exported as RH_API_PRIVKEY_B64.</summary>
    public static Key Create() =>
        Key.Create(SignatureAlgorithm.Ed25519, new KeyCreationParameters { ExportPolicy = KeyExportPolicies.AllowPlaintextExport });

    /// <summary>
    /// Exporting the raw private key works only because Create sets AllowPlaintextExport.
    /// </summary>
    public static string PrivateKeyBase64(Key key) => Convert.ToBase64String(key.Export(KeyBlobFormat.RawPrivateKey));
}
