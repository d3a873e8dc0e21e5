/*
 * Runs TradingEngine.RunOnceAsync end to end against a LoopbackServer that answers candle,
 * chat-completion, account, holdings and order requests. The real OpenAI, Crypto.com and Robinhood
 * clients reach that server through base-URL environment variables. Each test builds a
 * PortfolioStore on its own temp database and runs one cycle through RunCycleAsync. It then checks
 * the requests the server saw, the rules RuleSink captured, the last ledger trade and the BotState
 * snapshot.
 */
using Caldelia.Core.AI;
using Caldelia.Core.Broker;
using Caldelia.Core.Crypto;
using Caldelia.Core.Engine;
using Caldelia.Core.Models;
using Caldelia.Core.Portfolio;
using Caldelia.Core.Runtime;

namespace Caldelia.Core.Tests;

/// <summary>
/// Tests in one xUnit collection run one after another, which matters because RunCycleAsync sets
/// process-wide environment variables.
/// </summary>
[Collection("Environment")]
public sealed class TradingEngineTests : IDisposable
{
    /// <summary>
    /// Traced sizes: size_pct 0.1 of the 10000 buying power at the 50000 close is 0.02, a 2% stop
    /// gives 49000 and a 4% take profit gives 52000; with 5000 paper cash the same decision gives
    /// 0.01.
    /// </summary>
    private const string Buy = """{"action":"BUY","size_pct":0.1,"stop_loss_pct":2,"take_profit_pct":4,"stop_loss":null,"take_profit":null,"probabilities":{"up":0.6,"down":0.2,"sideways":0.2},"expected_return_pct":1.5,"reason":"trend up"}""";
    /// <summary>
    /// size_pct 0.2 of the 0.5 seeded in SellIsSizedFromTheOpenPosition gives 0.1, leaving 0.4.
    /// </summary>
    private const string Sell = """{"action":"SELL","size_pct":0.2,"stop_loss_pct":2,"take_profit_pct":null,"stop_loss":null,"take_profit":null,"probabilities":{"up":0.2,"down":0.6,"sideways":0.2},"expected_return_pct":-1,"reason":"trend down"}""";

    /// <summary>
    /// xUnit makes a new instance per test, so each test has its own database file, which Dispose
    /// deletes.
    /// </summary>
    private readonly string _db = Path.Combine(Path.GetTempPath(), $"caldelia-engine-{Guid.NewGuid():N}.db");
    private readonly BotState _state = new();
    private readonly RuleSink _rules = new();
    /// <summary>
    /// The loopback handler reads this on each request, so a test sets it before RunCycleAsync.
    /// </summary>
    private bool _rejectStops;

    public void Dispose() => File.Delete(_db);

    /// <summary>60 rising 4h/1D candles, sent newest first, with the last close at 50000.</summary>
    private static string Candles(int count = 60) =>
        "{\"code\":0,\"result\":{\"data\":[" + string.Join(",", Enumerable.Range(0, count).Reverse().Select(i =>
            $"{{\"t\":{1_700_000_000_000L + i * 14_400_000L},\"o\":{49990 - (count - 1 - i) * 100},\"h\":{50010 - (count - 1 - i) * 100},\"l\":{49980 - (count - 1 - i) * 100},\"c\":\"{50000 - (count - 1 - i) * 100}\"}}")) + "]}}";

    /// <summary>
    /// Puts the decision JSON in choices[0].message.content, the shape of a chat-completions
    /// response.
    /// </summary>
    internal static string Chat(string content) =>
        System.Text.Json.JsonSerializer.Serialize(new { choices = new[] { new { message = new { content } } } });

    /// <summary>
    /// Runs one cycle as Caldelia.Web wires the engine: the real clients reach the loopback
    /// server through the base-URL settings.
    /// </summary>
    private async Task<LoopbackServer> RunCycleAsync(string decision, bool live, PortfolioStore store, string candles = "")
    {
        // Cases are tried in order, so candle, chat, account and holdings paths answer before the
        // body check; only requests falling through, such as order posts, get the 400, and the
        // rest get 201. An empty candles argument selects the default series.
        var server = new LoopbackServer(r => r.PathAndQuery switch
        {
            var p when p.Contains("get-candlestick") => (200, candles == "" ? Candles() : candles),
            var p when p.Contains("chat/completions") => (200, Chat(decision)),
            var p when p.Contains("accounts") => (200, """{"buying_power":"10000"}"""),
            var p when p.Contains("holdings") => (200, """{"quantity":0,"price":50000}"""),
            _ when _rejectStops && r.Body.Contains("stop_loss") => (400, """{"detail":"Invalid stop price."}"""),
            _ => (201, "{}")
        });
        // The key and the environment scope are disposed when this method returns, after the cycle
        // has run; paper runs give null Robinhood credentials.
        using var key = SigningKeys.Create();
        using var env = new EnvScope(
            ("OPENAI_BASE_URL", server.BaseUrl + "v1/"),
            ("CRYPTOCOM_BASE_URL", server.BaseUrl + "exchange/v1/"),
            ("RH_API_BASE_URL", server.BaseUrl),
            ("RH_API_KEY", live ? "rh-key" : null),
            ("RH_API_PRIVKEY_B64", live ? SigningKeys.PrivateKeyBase64(key) : null));
        var engine = new TradingEngine(
            new OpenAiTradingClient("sk-test"),
            new CryptoComClient(),
            store,
            new RobinhoodBrokerClient(),
            _state,
            new Runtime(new BotRuntimeSettings(60, false, live)),
            _rules);
        await engine.RunOnceAsync();
        return server;
    }

    [Fact]
    public async Task LiveBuyPlacesOrderArmsStopQueuesTakeProfitAndRecordsTrade()
    {
        var store = new PortfolioStore(_db);
        using var server = await RunCycleAsync(Buy, live: true, store);

        // Only POSTs to the order path count, so the market buy must come first and the stop
        // second.
        var orders = server.Requests.Where(r => r.Method == "POST" && r.PathAndQuery == "/api/v1/crypto/trading/orders/").Select(r => r.Body).ToList();
        Assert.Equal(2, orders.Count);
        Assert.Contains("\"type\":\"market\"", orders[0]);
        Assert.Contains("\"asset_quantity\":\"0.02\"", orders[0]);
        Assert.Contains("\"type\":\"stop_loss\"", orders[1]);
        Assert.Contains("\"stop_price\":\"49000.00\"", orders[1]);

        var rule = Assert.Single(_rules.Rules);
        // The take profit is handed to the sink as a rule instead of being placed: sell 0.02 with
        // a limit at 52000 once the price is at or above 52000.
        Assert.Equal(new ProtectiveOrderRule("BTC-USD", "sell", ">=", 52000m, "limit", 0.02m, 52000m, null, "gtc"), rule);

        var trade = store.GetLastTrade()!;
        Assert.Equal(("BUY", 0.02, 50000d, "Live", false), (trade.Side, trade.Quantity, trade.Price, trade.Mode, trade.IsSimulated));
        Assert.StartsWith("LIVE-", trade.BrokerOrderId);
        Assert.Contains("stop loss armed @ 49000.00, take profit queued @ 52000.00", trade.DecisionReason);

        var snapshot = _state.GetSnapshot();
        Assert.Equal(("BUY", "BUY", 10000d, 50000d), (snapshot.LastDecisionAction, snapshot.LastTradeSide, snapshot.Cash, snapshot.LastPrice));
        Assert.Equal(60, snapshot.Candles.Count);
    }

    [Fact]
    public async Task LiveBuyIsRecordedWhenTheStopOrderIsRejected()
    {
        _rejectStops = true;
        var store = new PortfolioStore(_db);
        using var server = await RunCycleAsync(Buy, live: true, store);

        // The market buy went through, so the trade is still recorded and the stop error text is
        // appended to its reason.
        var trade = store.GetLastTrade()!;
        Assert.Equal(("BUY", 0.02, "Live"), (trade.Side, trade.Quantity, trade.Mode));
        Assert.Contains("Protective orders failed:", trade.DecisionReason);
        Assert.Contains("Invalid stop price.", trade.DecisionReason);
        Assert.Equal("BUY", _state.GetSnapshot().LastTradeSide);
    }

    [Fact]
    public async Task PaperBuyIsSizedFromStoredCashAndRecordedAsPaper()
    {
        var store = new PortfolioStore(_db);
        // The expected 0.01 comes from this stored cash, not the 10000 reported by the accounts
        // endpoint.
        store.SetCash(5000);
        using var server = await RunCycleAsync(Buy, live: false, store);

        // Robinhood calls use /api/, while candle and chat calls use the exchange/v1/ and v1/
        // prefixes, so no broker request was made.
        Assert.DoesNotContain(server.Requests, r => r.PathAndQuery.StartsWith("/api/"));
        Assert.Empty(_rules.Rules);
        var trade = store.GetLastTrade()!;
        Assert.Equal(("BUY", 0.01, "Paper", true, null), (trade.Side, trade.Quantity, trade.Mode, trade.IsSimulated, trade.BrokerOrderId));
        Assert.EndsWith("Paper trade recorded while live trading is off.", trade.DecisionReason);
        Assert.Equal(5000d, _state.GetSnapshot().Cash);
    }

    [Fact]
    public async Task SellIsSizedFromTheOpenPosition()
    {
        var store = new PortfolioStore(_db);
        store.RecordTrade("BTC-USD", "BUY", 0.5, 40000, TradeMode.Paper, null, null, null, TradeCreatedBy.Manual);
        using var server = await RunCycleAsync(Sell, live: false, store);

        Assert.Equal(("SELL", 0.1), (store.GetLastTrade()!.Side, store.GetLastTrade()!.Quantity));
        Assert.Equal(0.4, store.GetPosition("BTC-USD").qty, 9);
        // Markers are read before the cycle trades, so only the earlier BUY shows.
        Assert.Equal("arrowUp", Assert.Single(_state.GetSnapshot().TradeMarkers).Shape);
    }

    [Fact]
    public async Task EmptyCandlesLeaveStateAndLedgerUntouched()
    {
        var store = new PortfolioStore(_db);
        using var server = await RunCycleAsync(Buy, live: false, store, candles: """{"code":0,"result":{"data":[]}}""");

        // With no candles the cycle stops before asking the model, records nothing and leaves
        // LastRunUtc at its default.
        Assert.DoesNotContain(server.Requests, r => r.PathAndQuery.Contains("chat/completions"));
        Assert.Null(store.GetLastTrade());
        Assert.Equal(default, _state.GetSnapshot().LastRunUtc);
    }

    /// <summary>
    /// The primary-constructor parameter is captured as mutable state, so Update changes what later
    /// Get calls return.
    /// </summary>
    private sealed class Runtime(BotRuntimeSettings settings) : IBotRuntimeSettingsProvider
    {
        public BotRuntimeSettings Get() => settings;
        public void Update(BotRuntimeSettings next) => settings = next;
    }

    /// <summary>
    /// Keeps enqueued rules in order and completes at once so tests can inspect them.
    /// </summary>
    private sealed class RuleSink : IProtectiveOrderRuleSink
    {
        public List<ProtectiveOrderRule> Rules { get; } = new();

        public Task EnqueueAsync(ProtectiveOrderRule rule, CancellationToken ct = default)
        {
            Rules.Add(rule);
            return Task.CompletedTask;
        }
    }
}
