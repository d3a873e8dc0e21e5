// Stand-in for Caldelia.Web, the dashboard program that the Manager starts and installs as a
// service. It hosts the library's TradingEngine: it reads bootstrap_settings.json beside itself,
// runs one trading cycle every CycleSeconds, and answers GET / with the bot state as JSON. The
// real dashboard's pages, sign-in and settings screens are not rebuilt here.
using System.Text.Json;
using Caldelia.Core.AI;
using Caldelia.Core.Broker;
using Caldelia.Core.Config;
using Caldelia.Core.Crypto;
using Caldelia.Core.Engine;
using Caldelia.Core.Models;
using Caldelia.Core.Portfolio;
using Caldelia.Core.Runtime;

var settings = new JsonFileBootstrapSettingsProvider(Path.Combine(AppContext.BaseDirectory, "bootstrap_settings.json")).Get();

// The library reads the Robinhood keys and the model from the environment.
Environment.SetEnvironmentVariable("RH_API_KEY", settings.RobinhoodApiKey);
Environment.SetEnvironmentVariable("RH_API_PRIVKEY_B64", settings.RobinhoodPrivateKeyBase64);
Environment.SetEnvironmentVariable("OPENAI_MODEL", settings.OpenAiModel);

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrWhiteSpace(builder.Configuration["urls"]))
    builder.WebHost.UseUrls(settings.AppUrl);

var runtime = new InMemoryBotRuntimeSettingsProvider(
    new BotRuntimeSettings(builder.Configuration.GetValue("CycleSeconds", 60), false, settings.LiveTrade));
var protectiveOrders = new InMemoryProtectiveOrderRuleSink();
var state = new BotState();
var engine = new TradingEngine(
    new OpenAiTradingClient(settings.OpenAiApiKey),
    new CryptoComClient(),
    new PortfolioStore(Path.Combine(AppContext.BaseDirectory, "portfolio.db")),
    new RobinhoodBrokerClient(),
    state,
    runtime,
    protectiveOrders);

var app = builder.Build();
app.MapGet("/", () => Results.Json(new
{
    State = state.GetSnapshot(),
    engine.LastReason,
    ProtectiveOrderRules = protectiveOrders.Rules,
    settings.IsInitialSetupComplete
}));

_ = Task.Run(async () =>
{
    var stopping = app.Lifetime.ApplicationStopping;
    while (!stopping.IsCancellationRequested)
    {
        var current = runtime.Get();
        if (!current.IsPaused)
        {
            try
            {
                await engine.RunOnceAsync(stopping);
            }
            catch (Exception ex) when (!stopping.IsCancellationRequested)
            {
                app.Logger.LogError(ex, "Trading cycle failed.");
            }
        }
        await Task.Delay(TimeSpan.FromSeconds(Math.Max(1, current.CycleSeconds)), stopping).ContinueWith(_ => { });
    }
});

app.Run();

/// <summary>Reads the camelCase file the Manager saves; Empty when it is missing.</summary>
sealed class JsonFileBootstrapSettingsProvider(string path) : IAppBootstrapSettingsProvider
{
    public AppBootstrapSettings Get()
    {
        var empty = AppBootstrapSettings.Empty;
        if (!File.Exists(path))
            return empty;

        using var doc = JsonDocument.Parse(File.ReadAllText(path));
        var root = doc.RootElement;
        string Read(string name, string fallback) =>
            root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : fallback;

        return new AppBootstrapSettings(
            OpenAiApiKey: Read("openAiApiKey", empty.OpenAiApiKey),
            RobinhoodApiKey: Read("rhApiKey", empty.RobinhoodApiKey),
            RobinhoodPrivateKeyBase64: Read("rhApiPrivKeyB64", empty.RobinhoodPrivateKeyBase64),
            AdminEmail: Read("adminEmail", empty.AdminEmail),
            AdminPassword: Read("adminPassword", empty.AdminPassword),
            LiveTrade: root.TryGetProperty("liveTrade", out var live) && live.ValueKind == JsonValueKind.True,
            OpenAiModel: Read("openAiModel", empty.OpenAiModel),
            AppUrl: Read("appUrl", empty.AppUrl));
    }
}

sealed class InMemoryBotRuntimeSettingsProvider(BotRuntimeSettings initial) : IBotRuntimeSettingsProvider
{
    private volatile BotRuntimeSettings _current = initial;

    public BotRuntimeSettings Get() => _current;

    public void Update(BotRuntimeSettings next) => _current = next;
}

/// <summary>Keeps the queued take-profit rules; nothing here triggers them.</summary>
sealed class InMemoryProtectiveOrderRuleSink : IProtectiveOrderRuleSink
{
    private readonly List<ProtectiveOrderRule> _rules = new();

    public IReadOnlyList<ProtectiveOrderRule> Rules
    {
        get { lock (_rules) return _rules.ToList(); }
    }

    public Task EnqueueAsync(ProtectiveOrderRule rule, CancellationToken ct = default)
    {
        lock (_rules) _rules.Add(rule);
        return Task.CompletedTask;
    }
}
