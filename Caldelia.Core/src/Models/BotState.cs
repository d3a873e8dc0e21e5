using Caldelia.Core.Status;

namespace Caldelia.Core.Models;

/// <summary>
/// The state TradingEngine publishes for the dashboard. Changes go through Update and reads
/// through GetSnapshot, both under one lock, so a reader never sees half a cycle.
/// </summary>
public sealed class BotState
{
    /// <summary>
    /// Only changes made inside Update are atomic with respect to GetSnapshot. The setters
    /// themselves take no lock.
    /// </summary>
    private readonly object _lock = new();

    public DateTime LastRunUtc { get; set; }
    public double LastPrice { get; set; }
    public string LastInstrument { get; set; } = "";
    public double Cash { get; set; }
    public double Equity { get; set; }
    public string PositionSymbol { get; set; } = "";
    public double PositionQty { get; set; }
    public double PositionAvgPrice { get; set; }
    public double Rsi14 { get; set; }
    public double Ema20 { get; set; }
    public double Ema50 { get; set; }
    public double Macd { get; set; }
    public double MacdSignal { get; set; }
    public double MacdHist { get; set; }
    public double Atr14 { get; set; }
    public double Atr14Pct { get; set; }
    public double Volatility20 { get; set; }
    public double Adx14 { get; set; }
    public double PlusDi14 { get; set; }
    public double MinusDi14 { get; set; }
    public string TrendRegime { get; set; } = "";
    public double PortfolioBalance { get; set; }
    public double PnL { get; set; }
    public string LastTradeSide { get; set; } = "";
    public double LastTradeQty { get; set; }
    public double LastTradePrice { get; set; }
    public DateTime? LastTradeUtc { get; set; }
    public string LastDecisionAction { get; set; } = "";
    public double LastDecisionSizePct { get; set; }
    public string LastDecisionReason { get; set; } = "";
    /// <summary>
    /// Lists start empty rather than null, so a snapshot taken before the first update has empty
    /// charts.
    /// </summary>
    public List<CandlePoint> Candles { get; set; } = new();
    public List<LinePoint> Ema20Series { get; set; } = new();
    public List<LinePoint> Ema50Series { get; set; } = new();
    public List<MarkerPoint> TradeMarkers { get; set; } = new();
    public List<LinePoint> PnlSeries { get; set; } = new();

    public void Update(Action<BotState> change)
    {
        lock (_lock)
        {
            // Snapshot readers wait while this callback runs. The lock is reentrant, so calling
            // GetSnapshot inside it on the same thread does not deadlock.
            change(this);
        }
    }

    /// <summary>
    /// The chart lists are shared, not copied; the engine replaces them whole on each cycle.
    /// </summary>
    public BotStateSnapshot GetSnapshot()
    {
        lock (_lock)
        {
            // Assigning a new list leaves older snapshots intact. Adding to a list in place would
            // change snapshots already returned.
            return new BotStateSnapshot(
                LastRunUtc, LastPrice, LastInstrument, Cash, Equity, PositionSymbol, PositionQty,
                PositionAvgPrice, Rsi14, Ema20, Ema50, Macd, MacdSignal, MacdHist, Atr14, Atr14Pct,
                Volatility20, Adx14, PlusDi14, MinusDi14, TrendRegime, PortfolioBalance, PnL,
                LastTradeSide, LastTradeQty, LastTradePrice, LastTradeUtc, LastDecisionAction,
                LastDecisionSizePct, LastDecisionReason, Candles, Ema20Series, Ema50Series,
                TradeMarkers, PnlSeries);
        }
    }
}
