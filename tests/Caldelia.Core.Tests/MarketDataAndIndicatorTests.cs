/*
 * Checks CryptoComClient against a loopback server and the _Indicators formulas against small
 * hand-worked series. The candle test sends rows newest first, with prices as both strings and
 * numbers, and expects them back oldest first as doubles with UTC open times.
 */
using Caldelia.Core.Crypto;
using Caldelia.Core.Indicators;

namespace Caldelia.Core.Tests;

public sealed class MarketDataAndIndicatorTests
{
    [Fact]
    public async Task CandlesAreReadOldestFirstFromStringsOrNumbers()
    {
        using var server = new LoopbackServer(_ => (200, """
            {"code":0,"result":{"data":[
              {"t":1700014400000,"o":"101.5","h":"103","l":"100","c":"102.25","v":"1"},
              {"t":1700000000000,"o":99,"h":102,"l":98.5,"c":101.5,"v":1}]}}
            """));

        // The base address ends in a slash, so the candlestick path is appended under
        // /exchange/v1/.
        var candles = await new CryptoComClient(server.Client("exchange/v1/")).GetCandlesAsync("BTC_USD", "4h", 2);

        Assert.Equal("/exchange/v1/public/get-candlestick?instrument_name=BTC_USD&timeframe=4h&count=2", Assert.Single(server.Requests).PathAndQuery);
        Assert.Equal(2, candles.Count);
        // 1700000000000 milliseconds after the Unix epoch is 2023-11-14 22:13:20 UTC.
        Assert.Equal(new DateTime(2023, 11, 14, 22, 13, 20, DateTimeKind.Utc), candles[0].OpenTime);
        Assert.Equal(DateTimeKind.Utc, candles[0].OpenTime.Kind);
        Assert.Equal((99d, 102d, 98.5d, 101.5d), (candles[0].Open, candles[0].High, candles[0].Low, candles[0].Close));
        Assert.Equal((101.5d, 103d, 100d, 102.25d), (candles[1].Open, candles[1].High, candles[1].Low, candles[1].Close));
    }

    [Theory]
    [InlineData(200, """{"code":40003,"message":"INVALID_REQUEST"}""", "code 40003: INVALID_REQUEST")]
    [InlineData(503, """{"code":0}""", "503")]
    public async Task ErrorAnswersThrow(int status, string body, string message)
    {
        using var server = new LoopbackServer(_ => (status, body));

        var ex = await Assert.ThrowsAnyAsync<Exception>(() => new CryptoComClient(server.Client("exchange/v1/")).GetCandlesAsync("BTC_USD", "1D", 5));

        Assert.Contains(message, ex.Message);
    }

    [Fact]
    public void IndicatorsComputeTheirValues()
    {
        var prices = new List<double> { 10, 11, 12, 11, 13, 14, 13, 15 };

        // The last three changes are +1, -1 and +2, so gains of 3 over losses of 1 give RS 3 and
        // RSI 100 - 100/4 = 75.
        Assert.Equal(75d, _Indicators.ComputeRsi(prices, 3), 9);
        // Eight prices give only seven changes, which would work out to about 77.8, so the
        // expected 50 comes from the too-few-prices case.
        Assert.Equal(50d, _Indicators.ComputeRsi(prices, 8));
        Assert.Equal(100d, _Indicators.ComputeRsi(new List<double> { 1, 2, 3 }, 2));
        // The SMA of 14, 13 and 15 is 14; with a period longer than the list the expected 15 is
        // the last price.
        Assert.Equal(14d, _Indicators.ComputeSma(prices, 3), 9);
        Assert.Equal(15d, _Indicators.ComputeSma(prices, 20));
        // Seeded with the SMA of the first three prices (11) and k = 2/(3+1) = 0.5, the EMA runs
        // 11, 11, 12, 13, 13, 14.
        Assert.Equal(14d, _Indicators.ComputeEma(prices, 3), 9);

        // The signal is the 9-period EMA of the 15 MACD values from the 26th price on.
        var series = Enumerable.Range(1, 40).Select(i => (double)(i * i % 17 + i)).ToList();
        var (macd, signal, hist) = _Indicators.ComputeMacd(series);
        Assert.Equal((6.562319639, 6.774305704, -0.211986065), (Math.Round(macd, 9), Math.Round(signal, 9), Math.Round(hist, 9)));

        var (high, low, fib382, fib618) = _Indicators.ComputeFibonacci(prices);
        // Range 15 - 10 = 5 gives levels 15 - 0.382·5 = 13.09 and 15 - 0.618·5 = 11.91, measured
        // down from the high.
        Assert.Equal((15d, 10d, 13.09, 11.91), (high, low, Math.Round(fib382, 9), Math.Round(fib618, 9)));
        var recent = _Indicators.ComputeFibonacci(prices, 3);
        // A lookback of 3 uses 14, 13 and 15: range 2, levels 14.236 and 13.764; a lookback of 0
        // uses the whole list.
        Assert.Equal((15d, 13d, 14.236, 13.764), (recent.swingHigh, recent.swingLow, Math.Round(recent.fib382, 9), Math.Round(recent.fib618, 9)));
        Assert.Equal(_Indicators.ComputeFibonacci(prices), _Indicators.ComputeFibonacci(prices, 0));
    }
}
