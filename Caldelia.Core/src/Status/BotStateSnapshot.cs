/*
 * Holds one snapshot of a run's state: price, cash, equity and position figures, indicator
 * readings, trend regime, last trade and decision, and chart series for candles, EMA lines, trade
 * markers and PnL.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Caldelia.Core.Status;

/// <summary>
/// Record equality compares the five List members by reference, so snapshots whose lists hold equal
/// items but are separate instances are unequal; the properties are init-only, but the lists
/// themselves can still be changed.
/// </summary>
public sealed record BotStateSnapshot(
    DateTime LastRunUtc,
    double LastPrice,
    string LastInstrument,
    double Cash,
    double Equity,
    string PositionSymbol,
    double PositionQty,
    double PositionAvgPrice,
    double Rsi14,
    double Ema20,
    double Ema50,
    double Macd,
    double MacdSignal,
    double MacdHist,
    double Atr14,
    double Atr14Pct,
    double Volatility20,
    double Adx14,
    double PlusDi14,
    double MinusDi14,
    string TrendRegime,
    double PortfolioBalance,
    double PnL,
    string LastTradeSide,
    double LastTradeQty,
    double LastTradePrice,
    DateTime? LastTradeUtc,
    string LastDecisionAction,
    double LastDecisionSizePct,
    string LastDecisionReason,
    List<CandlePoint> Candles,
    List<LinePoint> Ema20Series,
    List<LinePoint> Ema50Series,
    List<MarkerPoint> TradeMarkers,
    List<LinePoint> PnlSeries);
