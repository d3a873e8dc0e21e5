// Stand-in for Crypto.com Exchange market data: GET /exchange/v1/public/get-candlestick, with
// candles built from the price file.
using System.Globalization;

namespace ExternalApis;

/// <summary>The price file: CSV lines "unix_seconds,price", read anew on each call.</summary>
sealed class PriceFile(string path)
{
    public List<(long Time, decimal Price)> Load() =>
        File.ReadLines(path)
            .Select(line => line.Split(','))
            .Where(parts => parts.Length >= 2 && long.TryParse(parts[0].Trim(), out _))
            .Select(parts => (long.Parse(parts[0].Trim()), decimal.Parse(parts[1].Trim(), CultureInfo.InvariantCulture)))
            .OrderBy(p => p.Item1)
            .ToList();

    public decimal LastPrice() => Load() is { Count: > 0 } all ? all[^1].Price : throw new InvalidOperationException($"No prices in {path}.");
}

static class CryptoComStandIn
{
    private static readonly Dictionary<string, long> TimeframeSeconds = new()
    {
        ["1m"] = 60, ["5m"] = 300, ["15m"] = 900, ["30m"] = 1800, ["1h"] = 3600,
        ["2h"] = 7200, ["4h"] = 14400, ["12h"] = 43200, ["1D"] = 86400, ["7D"] = 604800
    };

    public static void Map(WebApplication app, PriceFile prices)
    {
        app.MapGet("/exchange/v1/public/get-candlestick", (string instrument_name, string? timeframe, int? count) =>
        {
            if (!TimeframeSeconds.TryGetValue(timeframe ?? "1m", out var seconds))
                return Results.Json(new { id = -1, method = "public/get-candlestick", code = 40003, message = "INVALID_REQUEST: timeframe" }, statusCode: 400);

            // Prices fall into buckets of the timeframe; each bucket gives one OHLC candle.
            var data = prices.Load()
                .GroupBy(p => p.Time - p.Time % seconds)
                .OrderBy(g => g.Key)
                .TakeLast(count ?? 25)
                .Select(g => new
                {
                    t = g.Key * 1000,
                    o = g.First().Price.ToString(CultureInfo.InvariantCulture),
                    h = g.Max(p => p.Price).ToString(CultureInfo.InvariantCulture),
                    l = g.Min(p => p.Price).ToString(CultureInfo.InvariantCulture),
                    c = g.Last().Price.ToString(CultureInfo.InvariantCulture),
                    v = "0"
                });
            // Every candle is sent with volume "0", unlike Crypto.com, which reports traded
            // volume.
            return Results.Json(new
            {
                id = -1,
                method = "public/get-candlestick",
                code = 0,
                result = new { instrument_name, interval = timeframe, data }
            });
        });
    }
}
