/*
 * Covers three holders of bot data: the snapshot copy taken from BotState, the defaults and
 * completeness check of AppBootstrapSettings, and PortfolioStore, a database-file ledger that nets
 * trades into positions and keeps a cash balance across reopening.
 */
using Caldelia.Core.Config;
using Caldelia.Core.Models;
using Caldelia.Core.Portfolio;
using Caldelia.Core.Status;

namespace Caldelia.Core.Tests;

public sealed class StateAndLedgerTests
{
    [Fact]
    public void SnapshotHoldsTheValuesAtTheTimeItWasTaken()
    {
        var state = new BotState();
        Assert.Equal(("", 0, null), (state.GetSnapshot().LastTradeSide, state.GetSnapshot().Candles.Count, state.GetSnapshot().LastTradeUtc));

        state.Update(m =>
        {
            m.LastPrice = 50000;
            m.TrendRegime = "TRENDING";
            m.LastTradeUtc = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            m.Candles = new List<CandlePoint> { new(1, 1, 2, 0.5, 1.5) };
            m.TradeMarkers = new List<MarkerPoint> { new(1, "belowBar", "arrowUp", "BUY") };
        });
        // The snapshot is taken before the next Update, so it must still show 50000 while a fresh
        // GetSnapshot shows 1.
        var snapshot = state.GetSnapshot();
        state.Update(m => m.LastPrice = 1);

        Assert.Equal((50000d, "TRENDING", new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc)), (snapshot.LastPrice, snapshot.TrendRegime, snapshot.LastTradeUtc));
        Assert.Equal(new CandlePoint(1, 1, 2, 0.5, 1.5), Assert.Single(snapshot.Candles));
        Assert.Equal("BUY", Assert.Single(snapshot.TradeMarkers).Text);
        Assert.Equal(1d, state.GetSnapshot().LastPrice);
    }

    [Fact]
    public void BootstrapSettingsNeedEveryKeyAndTheAdmin()
    {
        var complete = AppBootstrapSettings.Empty with
        {
            OpenAiApiKey = "sk", RobinhoodApiKey = "rh", RobinhoodPrivateKeyBase64 = "key", AdminEmail = "a@b.c", AdminPassword = "pw"
        };

        Assert.False(AppBootstrapSettings.Empty.IsInitialSetupComplete);
        Assert.Equal((false, "gpt-5.4", "http://127.0.0.1:8080/"), (AppBootstrapSettings.Empty.LiveTrade, AppBootstrapSettings.Empty.OpenAiModel, AppBootstrapSettings.Empty.AppUrl));
        Assert.True(complete.IsInitialSetupComplete);
        // A password of only spaces counts as missing.
        Assert.False((complete with { AdminPassword = "  " }).IsInitialSetupComplete);
    }

    [Fact]
    public void LedgerNetsPositionsAndKeepsCash()
    {
        var path = Path.Combine(Path.GetTempPath(), $"caldelia-ledger-{Guid.NewGuid():N}.db");
        var store = new PortfolioStore(path);
        Assert.Equal(0d, store.GetCash());
        Assert.Null(store.GetLastTrade());

        store.RecordTrade("BTC-USD", "BUY", 1, 100, TradeMode.Paper, null, "first", 1.5, TradeCreatedBy.AI);
        store.RecordTrade("BTC-USD", "BUY", 3, 200, TradeMode.Live, "LIVE-1", null, null, TradeCreatedBy.Manual);
        store.RecordTrade("ETH-USD", "BUY", 10, 5, TradeMode.Paper, null, null, null, TradeCreatedBy.AI);
        store.RecordTrade("BTC-USD", "SELL", 2, 300, TradeMode.Live, "LIVE-2", null, null, TradeCreatedBy.TakeProfit);
        // BUY 1 at 100 and 3 at 200 give 4 at an average of (100 + 600) / 4 = 175; selling 2
        // leaves 2 and keeps the average at 175.
        Assert.Equal((2d, 175d), store.GetPosition("BTC-USD"));
        store.RecordTrade("BTC-USD", "SELL", 2, 300, TradeMode.Paper, null, null, null, TradeCreatedBy.ProtectiveStop);
        // SetCash overwrites rather than adds, so only 1234.5 remains.
        store.SetCash(10);
        store.SetCash(1234.5);

        var reopened = new PortfolioStore(path);
        // Selling the last 2 leaves no position, and the average cost goes back to 0.
        Assert.Equal((0d, 0d), reopened.GetPosition("BTC-USD"));
        Assert.Equal((10d, 5d), reopened.GetPosition("ETH-USD"));
        Assert.Equal(1234.5, reopened.GetCash());
        var recent = reopened.GetRecentTrades(4);
        // Ids run from 1 in insertion order, and recent trades come newest first.
        Assert.Equal(new long[] { 5, 4, 3, 2 }, recent.Select(t => t.Id));
        // recent[1] is trade 4, the live take-profit sell, so IsSimulated is false.
        Assert.Equal(("SELL", "Live", false, "LIVE-2", "TakeProfit"), (recent[1].Side, recent[1].Mode, recent[1].IsSimulated, recent[1].BrokerOrderId, recent[1].CreatedBy));
        var first = reopened.GetRecentTrades(10)[^1];
        // The last of up to ten trades is trade 1, the paper buy, whose reason, expected return
        // and UTC kind must survive storage.
        Assert.Equal(("Paper", true, "first", 1.5, "AI", DateTimeKind.Utc), (first.Mode, first.IsSimulated, first.DecisionReason, first.DecisionExpectedReturnPct, first.CreatedBy, first.TimestampUtc.Kind));
        Assert.Equal(5, reopened.GetLastTrade()!.Id);
        // Pooled connections keep the database file open; clearing them lets it be deleted.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        File.Delete(path);
    }
}
