using Caldelia.Core.Market;
using Newtonsoft.Json.Linq;

namespace Caldelia.Core.Crypto;

/// <summary>Crypto.com Exchange public market data (v1 API).</summary>
public sealed class CryptoComClient
{
    private readonly HttpClient _http;

    /// <summary>
    /// A caller-supplied client must set its own base address, ending in "/exchange/v1/".
    /// </summary>
    public CryptoComClient(HttpClient? http = null)
    {
        _http = http ?? new HttpClient { BaseAddress = new Uri(Environment.GetEnvironmentVariable("CRYPTOCOM_BASE_URL") ?? "https://api.crypto.com/exchange/v1/") };
    }

    /// <summary>
    /// Returns the candles oldest first. An error status or a non-zero code throws.
    /// </summary>
    public async Task<List<Candle>> GetCandlesAsync(string instrument, string timeframe, int count, CancellationToken ct = default)
    {
        var path = $"public/get-candlestick?instrument_name={Uri.EscapeDataString(instrument)}&timeframe={Uri.EscapeDataString(timeframe)}&count={count}";
        using var resp = await _http.GetAsync(path, ct).ConfigureAwait(false);
        var raw = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException($"Crypto.com get-candlestick failed: {(int)resp.StatusCode} {resp.ReasonPhrase}. {raw}");

        var root = JObject.Parse(raw);
        var code = root.Value<int?>("code") ?? 0;
        if (code != 0)
            throw new InvalidOperationException($"Crypto.com get-candlestick returned code {code}: {root.Value<string>("message")}");

        // o/h/l/c may come as strings or numbers; Value<double> converts both with the invariant culture.
        return (root["result"]?["data"] as JArray ?? new JArray())
            .Select(d => new Candle(
                DateTimeOffset.FromUnixTimeMilliseconds(d.Value<long>("t")).UtcDateTime,
                d.Value<double>("o"),
                d.Value<double>("h"),
                d.Value<double>("l"),
                d.Value<double>("c")))
            .OrderBy(c => c.OpenTime)
            .ToList();
    }
}
