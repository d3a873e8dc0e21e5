/*
 * Computes technical indicators from a price list whose last element is the most recent value.
 * RSI, SMA and EMA fall back to 50 or to the last price when the list is shorter than the period.
 * MACD reuses EMA on every prefix to build its line, then runs EMA again to get the signal. The
 * lookback Fibonacci overload trims the list and then calls the full-range version.
 */
namespace Caldelia.Core.Indicators;

public static class _Indicators
{
    public static double ComputeRsi(List<double> prices, int period = 14)
    {
        // Needs period+1 prices to get period differences. With the default 14, the loop covers
        // the last 14 pairs: for example, gains of 6 and losses of 3 give an RS of 2 and an RSI of
        // 66.67.
        if (prices.Count < period + 1) return 50.0;
        double gains = 0, losses = 0;
        for (int i = prices.Count - period; i < prices.Count; i++)
        {
            double diff = prices[i] - prices[i - 1];
            if (diff > 0) gains += diff;
            else losses -= diff;
        }
        if (losses == 0) return 100.0;
        double rs = gains / losses;
        return 100.0 - (100.0 / (1.0 + rs));
    }

    public static double ComputeSma(List<double> prices, int period)
    {
        if (prices.Count < period) return prices.Last();
        return prices.Skip(prices.Count - period).Take(period).Average();
    }

    public static double ComputeEma(List<double> prices, int period)
    {
        if (prices.Count < period) return prices.Last();
        // Smoothing factor: a period of 12 gives k = 2/13 ≈ 0.154. The seed is the plain average
        // of the first period prices.
        double k = 2.0 / (period + 1);
        double ema = prices.Take(period).Average();
        for (int i = period; i < prices.Count; i++)
        {
            ema = (prices[i] - ema) * k + ema;
        }
        return ema;
    }

    /// <summary>
    /// With fewer than 26 prices, ema26 is just the last price. The signal is the 9-period EMA of
    /// the MACD line from the 26th price on; with fewer than 9 MACD values it is the last one.
    /// </summary>
    public static (double macd, double signal, double hist) ComputeMacd(List<double> prices)
    {
        double ema12 = ComputeEma(prices, 12);
        double ema26 = ComputeEma(prices, 26);
        double macd  = ema12 - ema26;
        int first = Math.Min(26, prices.Count);
        // Yields one MACD value per prefix, from length first up to Count. For example, 30 prices
        // give 5 values, which is too few for a 9-period EMA, so the signal equals macd and hist
        // is 0.
        var line = Enumerable.Range(first, prices.Count - first + 1)
            .Select(n => prices.Take(n).ToList())
            .Select(prefix => ComputeEma(prefix, 12) - ComputeEma(prefix, 26)).ToList();
        double sig   = ComputeEma(line, 9);
        double hist  = macd - sig;
        return (macd, sig, hist);
    }

    public static (double swingHigh, double swingLow, double fib382, double fib618) ComputeFibonacci(List<double> prices)
    {
        double swingHigh = prices.Max();
        double swingLow = prices.Min();
        double range = swingHigh - swingLow;
        double fib382 = swingHigh - range * 0.382; // using 0.382 for retracement level
        double fib618 = swingHigh - range * 0.618; // using 0.618 for retracement level
        return (swingHigh, swingLow, fib382, fib618);
    }

    public static (double swingHigh, double swingLow, double fib382, double fib618) ComputeFibonacci(
        List<double> prices, int lookback)
    {
        if (lookback <= 0) lookback = prices.Count;
        List<double> slice = prices.Skip(Math.Max(0, prices.Count - lookback)).ToList();
        return ComputeFibonacci(slice);
    }
}
