/*
 * Runs one trading cycle for BTC/USD. It fetches 4-hour and daily candles, computes indicators,
 * asks the AI client for a BUY, SELL or HOLD decision, writes the results into the shared bot
 * state and may then place or record a trade. RunOnceAsync drives this sequence, and private
 * helpers compute ATR, volatility, ADX and EMA series and resolve stop and take-profit prices.
 * Broker balances are read at the start, again before sizing when live trading is on, and again
 * after a live fill; each successful read also pushes cash and equity into the state. When live
 * trading is off, trades go to the portfolio store only, as paper trades.
 */
using System.Text.Json;
using Caldelia.Core.AI;
using Caldelia.Core.Broker;
using Caldelia.Core.Crypto;
using Caldelia.Core.Market;
using Caldelia.Core.Models;
using Caldelia.Core.Portfolio;
using Caldelia.Core.Runtime;
using Caldelia.Core.Status;

namespace Caldelia.Core.Engine;

/// <summary>
/// Holds no per-run data except _lastReason, so each RunOnceAsync call reads fresh candles,
/// balances and position, and shares the injected BotState and PortfolioStore with whatever else
/// uses them.
/// </summary>
public sealed class TradingEngine
{
    private readonly OpenAiTradingClient _ai;
    private readonly CryptoComClient _market;
    private readonly PortfolioStore _portfolio;
    private readonly IBrokerClient _broker;
    private readonly BotState _state;
    private readonly IBotRuntimeSettingsProvider _runtime;
    private readonly IProtectiveOrderRuleSink _protectiveOrders;
    /// <summary>
    /// Written only at the very end of RunOnceAsync, so it keeps the previous run's reason if a run
    /// returns early or throws.
    /// </summary>
    private string? _lastReason;

    public string? LastReason => _lastReason;

    public TradingEngine(
        OpenAiTradingClient ai,
        CryptoComClient market,
        PortfolioStore portfolio,
        IBrokerClient broker,
        BotState state,
        IBotRuntimeSettingsProvider runtime,
        IProtectiveOrderRuleSink protectiveOrders)
    {
        _ai = ai;
        _market = market;
        _portfolio = portfolio;
        _broker = broker;
        _state = state;
        _runtime = runtime;
        _protectiveOrders = protectiveOrders;
    }

    public async Task RunOnceAsync(CancellationToken ct = default)
    {
        // The market feed is queried with the underscore instrument name, while the portfolio
        // store, trade markers and protective-order rules use the hyphenated symbol; the two must
        // stay paired.
        const string instrument = "BTC_USD";
        const string symbol = "BTC-USD";
        const string tfShort = "4h";
        const string tfLong = "1D";

        // Both requests ask for 420 bars. With that many 4-hour bars, the 50-period EMA, the
        // 14-period ATR and the ADX warm-up (which needs at least 16) all have enough history.
        var candlesShort = await _market.GetCandlesAsync(instrument, tfShort, 420, ct);
        var candlesLong = await _market.GetCandlesAsync(instrument, tfLong, 420, ct);
        // If either series is empty, the run ends before any state update, AI call or trade, and
        // LastReason keeps its old value.
        if (candlesShort.Count == 0 || candlesLong.Count == 0)
        {
            return;
        }
        var lastPrice = candlesShort[^1].Close;

        // Prepare chart data for dashboard
        var chartCandles = candlesShort.Select(c => new CandlePoint(ToUnixTime(c.OpenTime), c.Open, c.High, c.Low, c.Close)).ToList();
        var ema20SeriesPoints = ComputeEmaSeries(candlesShort, 20);
        var ema50SeriesPoints = ComputeEmaSeries(candlesShort, 50);
        // First balance read; it updates the state's cash and equity as a side effect. The USD
        // holdings value is discarded because the position quantity comes from the portfolio store
        // instead.
        var (cash, _) = await RefreshBrokerBalancesAsync((decimal)lastPrice, ct);
        var (posQty, posAvgPrice) = _portfolio.GetPosition(symbol);
        var positionValueUsd = posQty * lastPrice;
        // Equity is broker cash plus the portfolio position valued at the last close, e.g. cash
        // 5,000 plus 0.1 BTC at 60,000 gives 11,000.
        var equity = (double)(cash + (decimal)positionValueUsd);
        var portfolioBalance = equity;
        // Only a long position with a known average price counts, e.g. 0.1 BTC bought at 55,000
        // with the price at 60,000 gives 500; flat or unpriced positions give 0.
        var unrealizedPnlUsd = (posQty > 0d && posAvgPrice > 0d) ? posQty * (lastPrice - posAvgPrice) : 0d;
        // Applies the current quantity and average price to every past close. The series shows how
        // the present position would have stood at each bar, not a history of realized results.
        var pnlSeriesPoints = candlesShort.Select(c =>
        {
            var unreal = (posQty > 0d && posAvgPrice > 0d) ? posQty * (c.Close - posAvgPrice) : 0d;
            return new LinePoint(ToUnixTime(c.OpenTime), unreal);
        }).ToList();
        //  unrealizedPnlUsd remains the last-bar value

        var closes = candlesShort.Select(c => c.Close).ToList();
        var atr14 = ComputeAtr14(candlesShort);
        // Expresses ATR as a percent of price, e.g. an ATR of 1,200 at 60,000 gives 2.
        var atr14Pct = lastPrice > 0d ? (atr14 / lastPrice) * 100d : 0d;
        var volatility20 = ComputeVolatility20(closes);
        var adx = ComputeAdx14(candlesShort);
        var adx14 = adx.Adx;
        var plusDi14 = adx.PlusDi;
        var minusDi14 = adx.MinusDi;
        var trendRegime = GetTrendRegime(adx14);

        var closesLong = candlesLong.Select(c => c.Close).ToList();
        // RSI, EMA and MACD use the 4-hour closes, while the Fibonacci call uses the daily closes
        // with a lookback argument of 100.
        var rsi14 = Indicators._Indicators.ComputeRsi(closes, 14);
        var ema20 = Indicators._Indicators.ComputeEma(closes, 20);
        var ema50 = Indicators._Indicators.ComputeEma(closes, 50);
        var (macd, signal, hist) = Indicators._Indicators.ComputeMacd(closes);
        var fib = Indicators._Indicators.ComputeFibonacci(closesLong, 100);

        // This anonymous object is the only market and account input the AI client receives for
        // its decision, so any field the decision should consider must be added here.
        var ctx = new
        {
            Instrument = instrument,
            Symbol = symbol,
            Timeframe = tfShort,
            Price = lastPrice,
            Cash = (double)cash,
            Equity = equity,
            regime = new { Adx = adx14, PlusDi = plusDi14, MinusDi = minusDi14, Regime = trendRegime },
            position = new { Qty = posQty, AvgPrice = posAvgPrice, Value = positionValueUsd, UnrealizedPnlUsd = unrealizedPnlUsd, IsOpen = posQty > 0d },
            indicators = new { Rsi14 = rsi14, Ema20 = ema20, Ema50 = ema50, Macd = macd, MacdSignal = signal, MacdHist = hist },
            fib = fib
        };

        var decision = await _ai.GetDecisionAsync(ctx, ct);

        // The check is case-sensitive on Action and caps SizePct at 0.25. A failing decision is
        // overwritten in place as a zero-size HOLD, and the reason stored in the state then
        // explains the override.
        if (!ValidateDecision(decision))
        {
            decision.Action = "HOLD";
            decision.SizePct = 0m;
            decision.Reason = "Invalid decision schema/limits. Defaulting to HOLD.";
        }

        // Takes the store's 100 most recent trades for this symbol, puts BUYs below the bar with
        // an up arrow and everything else above with a down arrow, then sorts them by time in
        // ascending order for the chart.
        var markers = _portfolio.GetRecentTrades(100)
            .Where(t => string.Equals(t.Symbol, symbol, StringComparison.OrdinalIgnoreCase))
            .Select(t => new MarkerPoint(
                new DateTimeOffset(t.TimestampUtc).ToUnixTimeSeconds(),
                t.Side.Equals("BUY", StringComparison.OrdinalIgnoreCase) ? "belowBar" : "aboveBar",
                t.Side.Equals("BUY", StringComparison.OrdinalIgnoreCase) ? "arrowUp" : "arrowDown",
                t.Side.ToUpperInvariant()))
            .OrderBy(m => m.Time)
            .ToList();

        // Update state with computed values
        _state.Update(m =>
        {
            m.LastRunUtc = DateTime.UtcNow;
            m.LastInstrument = instrument;
            m.LastPrice = lastPrice;
            m.Cash = (double)cash;
            m.Equity = equity;
            m.PositionSymbol = symbol;
            m.PositionQty = posQty;
            m.PositionAvgPrice = posAvgPrice;
            m.Rsi14 = rsi14;
            m.Ema20 = ema20;
            m.Ema50 = ema50;
            m.Macd = macd;
            m.MacdSignal = signal;
            m.MacdHist = hist;
            m.Atr14 = atr14;
            m.Atr14Pct = atr14Pct;
            m.Volatility20 = volatility20;
            m.Adx14 = adx14;
            m.PlusDi14 = plusDi14;
            m.MinusDi14 = minusDi14;
            m.TrendRegime = trendRegime;
            m.PortfolioBalance = portfolioBalance;
            m.PnL = unrealizedPnlUsd;
            m.LastDecisionAction = decision.Action;
            m.LastDecisionSizePct = (double)decision.SizePct;
            m.LastDecisionReason = decision.Reason;
            m.Candles = chartCandles;
            m.Ema20Series = ema20SeriesPoints;
            m.Ema50Series = ema50SeriesPoints;
            m.TradeMarkers = markers;
            m.PnlSeries = pnlSeriesPoints;
        });

        Console.WriteLine($"Decision: {decision.Action} {decision.SizePct:P} because {decision.Reason}");

        // Execute: BUY spends SizePct of cash, SELL sells SizePct of the open position.
        var liveTrade = _runtime.Get().LiveTradingEnabled;
        if (decision.Action.Equals("BUY", StringComparison.OrdinalIgnoreCase) || decision.Action.Equals("SELL", StringComparison.OrdinalIgnoreCase))
        {
            // Re-read balances right before sizing to avoid using stale cash/qty.
            if (liveTrade)
            {
                (cash, _) = await RefreshBrokerBalancesAsync((decimal)lastPrice, ct);
            }

            // After validation, Action is already uppercase, so side becomes "buy" or "sell". The
            // broker calls receive this lowercase form.
            var side = decision.Action.Trim().ToLowerInvariant();
            decimal qty = 0m;

            if (side == "buy")
            {
                // Spend is SizePct of cash, clamped to 0 and to the full cash amount. For example,
                // cash 10,000 at SizePct 0.10 spends 1,000, which at 50,000 buys 0.02 BTC. Spends
                // of 1 USD or less leave qty at 0, so no trade happens.
                var spend = (decimal)Math.Max(0d, Math.Min((double)cash, (double)cash * (double)decision.SizePct));
                if (spend > 1.00m)
                {
                    qty = spend / (decimal)lastPrice;
                }
            }
            else if (side == "sell")
            {
                // Sells a fraction of the stored position, e.g. 0.5 BTC at SizePct 0.2 sells 0.1.
                // With no position, qty stays 0 and nothing is traded.
                qty = (decimal)posQty * decision.SizePct;
            }

            // The tiny threshold skips HOLD decisions, zero sizes and dust quantities, so only
            // meaningful orders reach the broker or the store.
            if (qty > 0.0000001m)
            {
                string? brokerOrderId = null;
                var tradeMode = liveTrade ? TradeMode.Live : TradeMode.Paper;

                if (liveTrade)
                {
                    await _broker.PlaceMarketOrderByAssetQuantityAsync("BTC", "USD", side, qty, ct);
                    // The recorded order id is built from the UTC clock to the millisecond and is
                    // not taken from the broker response.
                    brokerOrderId = $"LIVE-{DateTime.UtcNow:yyyyMMddHHmmssfff}";

                    // Protective orders are armed only after live BUYs. Paper trades and sells get
                    // none. The market order has filled by now, so a failure here is noted in the
                    // reason and the trade is still recorded.
                    if (side == "buy")
                    {
                        string protection;
                        try
                        {
                            protection = await ApplyProtectiveOrdersAsync(symbol, qty, lastPrice, decision, ct);
                        }
                        catch (Exception ex)
                        {
                            protection = "Protective orders failed: " + ex.Message;
                        }
                        if (!string.IsNullOrWhiteSpace(protection))
                        {
                            decision.Reason = string.IsNullOrWhiteSpace(decision.Reason)
                                ? protection
                                : decision.Reason + " | " + protection;
                        }
                    }

                    (cash, _) = await RefreshBrokerBalancesAsync((decimal)lastPrice, ct);
                }
                else
                {
                    decision.Reason = string.IsNullOrWhiteSpace(decision.Reason)
                        ? "Paper trade recorded while live trading is off."
                        : decision.Reason + " | Paper trade recorded while live trading is off.";
                }

                // Both live and paper trades are recorded here with the last close as the price,
                // the trade mode and the reason, which may now carry the protective-order or
                // paper-trade note.
                _portfolio.RecordTrade(
                    symbol,
                    decision.Action.ToUpperInvariant(),
                    (double)qty,
                    lastPrice,
                    tradeMode,
                    brokerOrderId,
                    decision.Reason,
                    (double?)decision.ExpectedReturnPct,
                    TradeCreatedBy.AI);
            }
        }

        // Reflect last trade(s) in state after execution
        var lastTrade = _portfolio.GetLastTrade();
        if (lastTrade != null)
        {
            _state.Update(m =>
            {
                m.LastTradeSide = lastTrade.Side;
                m.LastTradeQty = lastTrade.Quantity;
                m.LastTradePrice = lastTrade.Price;
                m.LastTradeUtc = lastTrade.TimestampUtc;
            });
        }

        _lastReason = decision.Reason;
    }

    /// <summary>
    /// On success, the USD holdings value is converted to a BTC quantity at the given price and
    /// pushed with cash and equity into the state, and cash is copied into the portfolio store. Any
    /// exception falls back to the store's cash and returns 0 holdings, leaving the state's
    /// position and equity unchanged.
    /// </summary>
    private async Task<(decimal Cash, decimal HoldingsUsd)> RefreshBrokerBalancesAsync(decimal lastPrice, CancellationToken ct)
    {
        try
        {
            var cash = await _broker.GetCashAsync(ct);
            var holdingsUsd = await _broker.GetHoldingsValueUsdAsync("BTC", ct);
            _portfolio.SetCash((double)cash);
            var positionQty = (double)(holdingsUsd == 0m ? 0m : holdingsUsd / lastPrice);
            var equity = (double)(cash + (decimal)(positionQty * (double)lastPrice));
            _state.Update(m =>
            {
                m.Cash = (double)cash;
                m.PositionQty = positionQty;
                m.Equity = equity;
                m.PortfolioBalance = equity;
            });
            return (cash, holdingsUsd);
        }
        catch
        {
            var cash = (decimal)_portfolio.GetCash();
            _state.Update(m =>
            {
                m.Cash = (double)cash;
            });
            return (cash, 0m);
        }
    }

    /// <summary>
    /// The EMA is seeded with the simple average of the first period closes, stamped at bar
    /// period-1, then updated with k = 2/(period+1), e.g. about 0.0952 for 20. With 420 candles
    /// this gives 401 points for period 20 and 371 for period 50. Fewer candles than the period
    /// returns an empty list.
    /// </summary>
    private static List<LinePoint> ComputeEmaSeries(List<Candle> candles, int period)
    {
        if (candles == null || candles.Count < period)
        {
            return new List<LinePoint>();
        }
        var closes = candles.Select(c => c.Close).ToList();
        var k = 2d / (period + 1);
        var ema = closes.Take(period).Average();
        var series = new List<LinePoint>();
        series.Add(new LinePoint(ToUnixTime(candles[period - 1].OpenTime), ema));
        for (int i = period; i < closes.Count; i++)
        {
            ema = (closes[i] - ema) * k + ema;
            series.Add(new LinePoint(ToUnixTime(candles[i].OpenTime), ema));
        }
        return series;
    }

    /// <summary>
    /// Accepts only the exact uppercase actions BUY, SELL or HOLD and a SizePct from 0 to 0.25
    /// inclusive; "buy" or 0.3 fail.
    /// </summary>
    private bool ValidateDecision(TradingDecision d)
    {
        if (d == null) return false;
        if (d.Action != "BUY" && d.Action != "SELL" && d.Action != "HOLD") return false;
        if (d.SizePct < 0m || d.SizePct > 0.25m) return false;
        return true;
    }

    private static string? ValidateRiskGuards(
        TradingDecision d,
        double posQty,
        double lastPrice,
        double atr14Pct,
        double ema20,
        double ema50,
        double adx14,
        double plusDi14,
        double minusDi14)
    {
        var action = d.Action?.Trim().ToUpperInvariant();
        if (string.IsNullOrWhiteSpace(action) || action == "HOLD")
        {
            return null;
        }

        var trendUp = ema20 >= ema50 && plusDi14 >= minusDi14;
        var trendDown = ema20 <= ema50 && minusDi14 >= plusDi14;

        if (action == "BUY" && (!trendUp || adx14 < 15d))
        {
            return "Risk guard rejected BUY: trend filter failed (EMA20/EMA50, DI trend, or ADX strength not aligned).";
        }

        if (action == "SELL" && posQty <= 0d)
        {
            return "Risk guard rejected SELL: no open position is available.";
        }
        if (action == "SELL" && !trendDown && d.ExpectedReturnPct > 0m)
        {
            return "Risk guard rejected SELL: expected return is not bearish enough for an exit trade.";
        }

        var stopPct = GetStopDistancePct(d, lastPrice);

        var stopDistance = stopPct.Value;
        var riskFractionAtSize = d.SizePct * (stopDistance / 100m);
        var maxRiskFractionPerTrade = 0.02m;
        if (riskFractionAtSize > maxRiskFractionPerTrade)
        {
            return $"Risk guard rejected trade: stop-adjusted risk {riskFractionAtSize:P2} exceeds max {maxRiskFractionPerTrade:P2}.";
        }

        var atrMovePct = Math.Max(0.25m, (decimal)atr14Pct * 0.2m);
        if (Math.Abs(d.ExpectedReturnPct) < atrMovePct)
        {
            return $"Risk guard rejected trade: expected return {d.ExpectedReturnPct:N2}% is too small vs ATR floor {atrMovePct:N2}%.";
        }

        if (action == "BUY" && stopDistance < Math.Max(0.10m, (decimal)atr14Pct * 0.35m))
        {
            return "Risk guard rejected BUY: stop distance is too tight relative to current ATR.";
        }

        return null;
    }

    private static decimal? GetStopDistancePct(TradingDecision d, double entryPrice)
    {
        if (entryPrice <= 0)
        {
            return null;
        }

        if (d.StopLossPct.HasValue)
        {
            return d.StopLossPct;
        }

        if (d.StopLoss.HasValue)
        {
            var derived = ((decimal)entryPrice - d.StopLoss.Value) / (decimal)entryPrice * 100m;
            return derived > 0m ? derived : null;
        }

        return null;
    }

    /// <summary>
    /// An absolute StopLoss takes priority over StopLossPct. The percent is measured below entry
    /// and rounded to cents, e.g. entry 50,000 with 2 gives 49,000.00. A non-positive entry price
    /// or no stop field gives null.
    /// </summary>
    private static decimal? ResolveStopPrice(TradingDecision d, double entryPrice)
    {
        if (entryPrice <= 0)
        {
            return null;
        }

        if (d.StopLoss.HasValue)
        {
            return d.StopLoss.Value;
        }

        if (d.StopLossPct.HasValue)
        {
            return Math.Round((decimal)entryPrice * (1m - d.StopLossPct.Value / 100m), 2, MidpointRounding.AwayFromZero);
        }

        return null;
    }

    /// <summary>
    /// An absolute TakeProfit takes priority over TakeProfitPct. The percent is measured above
    /// entry and rounded to cents, e.g. entry 50,000 with 5 gives 52,500.00.
    /// </summary>
    private static decimal? ResolveTakeProfitPrice(TradingDecision d, double entryPrice)
    {
        if (entryPrice <= 0)
        {
            return null;
        }

        if (d.TakeProfit.HasValue)
        {
            return d.TakeProfit.Value;
        }

        if (d.TakeProfitPct.HasValue)
        {
            return Math.Round((decimal)entryPrice * (1m + d.TakeProfitPct.Value / 100m), 2, MidpointRounding.AwayFromZero);
        }

        return null;
    }

    /// <summary>
    /// A stop is sent to the broker as a GTC stop sell only if it lies strictly between 0 and the
    /// entry price. A take-profit is not sent to the broker: it is queued as a rule that places a
    /// GTC limit sell at the target once the price reaches it, and only if the target is above
    /// entry. Broker or queue exceptions propagate to the caller.
    /// </summary>
    private async Task<string> ApplyProtectiveOrdersAsync(
        string symbol,
        decimal quantity,
        double entryPrice,
        TradingDecision d,
        CancellationToken ct)
    {
        var notes = new List<string>();

        var stopPrice = ResolveStopPrice(d, entryPrice);
        var takeProfitPrice = ResolveTakeProfitPrice(d, entryPrice);

        if (stopPrice.HasValue && stopPrice.Value > 0m && stopPrice.Value < (decimal)entryPrice)
        {
            await _broker.PlaceStopLossOrderAsync("BTC", "USD", "sell", quantity, stopPrice.Value, "gtc", ct);
            notes.Add($"stop loss armed @ {stopPrice.Value:0.00}");
        }

        if (takeProfitPrice.HasValue && takeProfitPrice.Value > (decimal)entryPrice)
        {
            await _protectiveOrders.EnqueueAsync(
                new ProtectiveOrderRule(
                    Symbol: symbol,
                    Side: "sell",
                    TriggerOp: ">=" ,
                    TriggerPrice: takeProfitPrice.Value,
                    OrderType: "limit",
                    Quantity: quantity,
                    LimitPrice: takeProfitPrice.Value,
                    StopPrice: null,
                    TimeInForce: "gtc"),
                ct);
            notes.Add($"take profit queued @ {takeProfitPrice.Value:0.00}");
        }

        return notes.Count == 0
            ? "No protective stop/take-profit order was armed."
            : string.Join(", ", notes);
    }

    /// <summary>
    /// A plain average of the last 14 true ranges, without Wilder smoothing. With 420 candles there
    /// are 419 ranges and the last 14 are averaged. Fewer than two candles gives 0.
    /// </summary>
    private static double ComputeAtr14(IReadOnlyList<Candle> candles)
    {
        // Takes the largest of the bar range and the gaps to the previous close, e.g. high 105,
        // low 100, previous close 98 gives max(5, 7, 2) = 7.
        static double TrueRange(Candle current, Candle previous)
        {
            var highLow = current.High - current.Low;
            var highClose = Math.Abs(current.High - previous.Close);
            var lowClose = Math.Abs(current.Low - previous.Close);
            return Math.Max(highLow, Math.Max(highClose, lowClose));
        }

        if (candles == null || candles.Count < 2)
        {
            return 0;
        }

        var ranges = new List<double>(candles.Count - 1);

        for (var i = 1; i < candles.Count; i++)
        {
            ranges.Add(TrueRange(candles[i], candles[i - 1]));
        }

        var startIndex = Math.Max(0, ranges.Count - 14);
        var window = ranges.Skip(startIndex).ToList();
        return window.Count == 0 ? 0 : window.Average();
    }

    /// <summary>
    /// Population standard deviation of percent close-to-close changes over at most the last 20
    /// returns; a non-positive previous close is skipped. For example, returns of +1 and -1 have
    /// mean 0 and variance 1, giving 1.
    /// </summary>
    private static double ComputeVolatility20(IReadOnlyList<double> closes, int period = 20)
    {
        if (closes == null || closes.Count < 2)
        {
            return 0;
        }

        var start = Math.Max(1, closes.Count - period);
        var returns = new List<double>();

        for (var i = start; i < closes.Count; i++)
        {
            var prev = closes[i - 1];
            if (prev <= 0) continue;
            returns.Add((closes[i] - prev) / prev * 100d);
        }

        if (returns.Count == 0)
        {
            return 0;
        }

        var mean = returns.Average();
        var variance = returns.Sum(r => Math.Pow(r - mean, 2d)) / returns.Count;
        return Math.Sqrt(variance);
    }

    private sealed record AdxResult(double Adx, double PlusDi, double MinusDi);

    /// <summary>
    /// Needs at least 16 candles, otherwise all three values are 0. The returned +DI and -DI come
    /// from the final bar, and ADX is Wilder-smoothed over the whole series.
    /// </summary>
    private static AdxResult ComputeAdx14(IReadOnlyList<Candle> candles)
    {
        static double Tr(double high, double low, double prevClose)
        {
            var range1 = high - low;
            var range2 = Math.Abs(high - prevClose);
            var range3 = Math.Abs(low - prevClose);
            return Math.Max(range1, Math.Max(range2, range3));
        }

        // A rise counts only when it is positive and beats the fall, e.g. high up 50 and low down
        // 20 gives +DM 50 and -DM 0. An inside bar gives 0 to both.
        static double PlusDm(double high, double prevHigh, double low, double prevLow)
        {
            var upMove = high - prevHigh;
            var downMove = prevLow - low;
            return upMove > downMove && upMove > 0 ? upMove : 0;
        }

        static double MinusDm(double high, double prevHigh, double low, double prevLow)
        {
            var upMove = high - prevHigh;
            var downMove = prevLow - low;
            return downMove > upMove && downMove > 0 ? downMove : 0;
        }

        if (candles == null || candles.Count < 16)
        {
            return new AdxResult(0, 0, 0);
        }

        // Wilder smoothing window (14 periods)
        var period = 14;

        // The seed is the plain sum of TR and DM over bars 1 to 14. Each Wilder step then
        // subtracts a fourteenth and adds the new value, e.g. 1,400 - 100 + 120 = 1,420.
        double trSum = 0, plusDmSum = 0, minusDmSum = 0;
        for (int i = 1; i <= period; i++)
        {
            var c = candles[i];
            var prev = candles[i - 1];
            trSum += Tr(c.High, c.Low, prev.Close);
            plusDmSum += PlusDm(c.High, prev.High, c.Low, prev.Low);
            minusDmSum += MinusDm(c.High, prev.High, c.Low, prev.Low);
        }

        var trSmoothed = trSum;
        var plusDmSmoothed = plusDmSum;
        var minusDmSmoothed = minusDmSum;

        var plusDi = trSmoothed == 0 ? 0 : 100d * (plusDmSmoothed / trSmoothed);
        var minusDi = trSmoothed == 0 ? 0 : 100d * (minusDmSmoothed / trSmoothed);
        // DX is the DI gap over the DI sum, e.g. +DI 30 and -DI 10 give 100 × 20 / 40 = 50.
        var dx = (plusDi + minusDi) == 0 ? 0 : 100d * (Math.Abs(plusDi - minusDi) / (plusDi + minusDi));

        var sumDx = dx;
        var countDx = 1;

        var start = period + 1;
        // This loop covers bars 15 up to 28 at most. With 420 candles the first ADX is the plain
        // mean of 15 DX values: the seed DX plus 14 more.
        var end = Math.Min(candles.Count - 1, start + period - 1);
        for (int i = start; i <= end; i++)
        {
            var c = candles[i];
            var prev = candles[i - 1];

            var tr = Tr(c.High, c.Low, prev.Close);
            var plusDm = PlusDm(c.High, prev.High, c.Low, prev.Low);
            var minusDm = MinusDm(c.High, prev.High, c.Low, prev.Low);

            trSmoothed = trSmoothed - (trSmoothed / period) + tr;
            plusDmSmoothed = plusDmSmoothed - (plusDmSmoothed / period) + plusDm;
            minusDmSmoothed = minusDmSmoothed - (minusDmSmoothed / period) + minusDm;

            plusDi = trSmoothed == 0 ? 0 : 100d * (plusDmSmoothed / trSmoothed);
            minusDi = trSmoothed == 0 ? 0 : 100d * (minusDmSmoothed / trSmoothed);
            dx = (plusDi + minusDi) == 0 ? 0 : 100d * (Math.Abs(plusDi - minusDi) / (plusDi + minusDi));

            sumDx += dx;
            countDx++;
        }

        var adx = countDx > 0 ? sumDx / countDx : 0;

        // Each remaining bar blends the new DX with weight one fourteenth: adx = (adx × 13 + dx) /
        // 14.
        for (int i = end + 1; i < candles.Count; i++)
        {
            var c = candles[i];
            var prev = candles[i - 1];

            var tr = Tr(c.High, c.Low, prev.Close);
            var plusDm = PlusDm(c.High, prev.High, c.Low, prev.Low);
            var minusDm = MinusDm(c.High, prev.High, c.Low, prev.Low);

            trSmoothed = trSmoothed - (trSmoothed / period) + tr;
            plusDmSmoothed = plusDmSmoothed - (plusDmSmoothed / period) + plusDm;
            minusDmSmoothed = minusDmSmoothed - (minusDmSmoothed / period) + minusDm;

            plusDi = trSmoothed == 0 ? 0 : 100d * (plusDmSmoothed / trSmoothed);
            minusDi = trSmoothed == 0 ? 0 : 100d * (minusDmSmoothed / trSmoothed);
            dx = (plusDi + minusDi) == 0 ? 0 : 100d * (Math.Abs(plusDi - minusDi) / (plusDi + minusDi));

            adx = ((adx * (period - 1)) + dx) / period;
        }

        return new AdxResult(adx, plusDi, minusDi);
    }

    /// <summary>
    /// ADX of 25 or more is TRENDING, below 20 is RANGING, and values in between, e.g. 22, are
    /// NEUTRAL.
    /// </summary>
    private static string GetTrendRegime(double adx)
    {
        if (adx >= 25d) return "TRENDING";
        if (adx < 20d) return "RANGING";
        return "NEUTRAL";
    }

    // ===== helpers =====
    internal static long ToUnixTime(DateTime dt) => new DateTimeOffset(dt).ToUnixTimeSeconds();
}
