/*
 * Wraps an HTTP crypto trading API that authenticates every request with an Ed25519 signature. The
 * constructor reads the API key and base64 private key from environment variables and validates
 * them once, storing an error message instead of throwing. Each request first passes that
 * configuration check, then goes through SendAsync or SendNoContentAsync, which sign key,
 * timestamp, path, method and body and attach the results as headers. Read methods pull account,
 * quote, holding and order data out of loosely shaped JSON with tolerant helpers that fall back to
 * zero or null, while order methods post anonymous payloads that each carry a new client order id.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NSec.Cryptography;

namespace Caldelia.Core.Broker;

/// <summary>
/// Holds only readonly state set in the constructor. An instance with a bad configuration is still
/// created, and it throws only when a call reaches EnsureConfigured.
/// </summary>
public sealed class RobinhoodTradingApi
{
    private readonly HttpClient _http;
    private readonly string _apiKey;
    /// <summary>
    /// Null whenever validation failed. EnsureConfigured treats null as unconfigured.
    /// </summary>
    private readonly Key? _privateKey;
    /// <summary>
    /// Keeps the specific validation message so EnsureConfigured can rethrow it on every call
    /// instead of failing at construction.
    /// </summary>
    private readonly string? _configurationError;

    /// <summary>
    /// A supplied HttpClient is used as is, so its BaseAddress must already point at the API host,
    /// because every request uses a relative path. Without one, the address comes from
    /// RH_API_BASE_URL or the default host.
    /// </summary>
    public RobinhoodTradingApi(HttpClient? http = null)
    {
        _apiKey = Environment.GetEnvironmentVariable("RH_API_KEY") ?? "";
        var privB64 = Environment.GetEnvironmentVariable("RH_API_PRIVKEY_B64") ?? "";
        _configurationError = ValidateConfiguration(_apiKey, privB64, out _privateKey);
        // ValidateConfiguration already leaves the key null on every error path. Clearing it again
        // keeps the rule that a key exists only when there is no error.
        if (_configurationError is not null)
            _privateKey = null;

        _http = http ?? new HttpClient { BaseAddress = new Uri(Environment.GetEnvironmentVariable("RH_API_BASE_URL") ?? "https://trading.robinhood.com") };
    }

    /// <summary>
    /// Called by the public methods and again inside Sign, so no request leaves without a usable
    /// key.
    /// </summary>
    private void EnsureConfigured()
    {
        if (_configurationError is not null || string.IsNullOrWhiteSpace(_apiKey) || _privateKey is null)
            throw new InvalidOperationException(_configurationError
                ?? "Robinhood API not configured. Set RH_API_KEY and RH_API_PRIVKEY_B64 environment variables.");
    }

    /// <summary>
    /// Returns null with privateKey set on success, or the message for the first failing check. The
    /// checks run in order: missing key, missing private key, bad base64, wrong length, signing
    /// library unavailable, and finally no candidate importable.
    /// </summary>
    private static string? ValidateConfiguration(string apiKey, string privB64, out Key? privateKey)
    {
        privateKey = null;

        if (string.IsNullOrWhiteSpace(apiKey))
            return "Robinhood API key is missing. Set RH_API_KEY.";

        if (string.IsNullOrWhiteSpace(privB64))
            return "Robinhood private key is missing. Set RH_API_PRIVKEY_B64.";

        byte[] privateKeyBytes;
        try
        {
            privateKeyBytes = Convert.FromBase64String(privB64);
        }
        catch (FormatException)
        {
            return "Robinhood private key is not valid base64. RH_API_PRIVKEY_B64 should be the base64-encoded Ed25519 private key seed from Robinhood.";
        }

        // For example, a 44-character base64 string with one padding character decodes to 32 bytes
        // and continues, while a 48-byte value stops here.
        if (privateKeyBytes.Length is not (32 or 64))
            return $"Robinhood private key decoded to {privateKeyBytes.Length} bytes. Expected 32 or 64 bytes for an Ed25519 private key.";

        SignatureAlgorithm algorithm;
        // Accessing the algorithm is wrapped so the two listed native-loading exceptions become
        // configuration messages instead of escaping the constructor.
        try
        {
            algorithm = SignatureAlgorithm.Ed25519;
        }
        catch (PlatformNotSupportedException ex)
        {
            return "Robinhood signing could not initialize NSec/libsodium. Make sure the deployed app includes runtimes\\win-x64\\native\\libsodium.dll next to Caldelia.Web's runtime files. " + ex.Message;
        }
        catch (DllNotFoundException ex)
        {
            return "Robinhood signing could not load libsodium.dll. Make sure the deployed app includes runtimes\\win-x64\\native\\libsodium.dll next to Caldelia.Web's runtime files. " + ex.Message;
        }

        // The first candidate the library accepts as a raw private key wins. Import failures of
        // any kind are swallowed so the next candidate can be tried.
        foreach (var candidate in GetPrivateKeyCandidates(privateKeyBytes))
        {
            try
            {
                privateKey = Key.Import(algorithm, candidate, KeyBlobFormat.RawPrivateKey);
                return null;
            }
            catch (Exception)
            {
            }
        }

        return "Robinhood private key could not be imported as an Ed25519 private key. Verify that RH_API_PRIVKEY_B64 is the private signing key from Robinhood, not the API key or public key.";
    }

    /// <summary>
    /// For 32 bytes this yields only the input. For 64 bytes it yields the full blob and then its
    /// first 32 bytes.
    /// </summary>
    private static IEnumerable<byte[]> GetPrivateKeyCandidates(byte[] privateKeyBytes)
    {
        yield return privateKeyBytes;

        if (privateKeyBytes.Length == 64)
        {
            // Some examples/libraries treat the 64-byte Ed25519 blob as seed + public key.
            // Try the explicit seed last.
            yield return privateKeyBytes[..32];
        }
    }

    /// <summary>
    /// Returns the signature together with the exact timestamp string it covers. Both must be sent
    /// with the same path text (query string included), uppercase method and body, or the signature
    /// no longer matches the request.
    /// </summary>
    private (string sigBase64, string tsSeconds) Sign(string method, string path, string body)
    {
        EnsureConfigured();

        // Message: api_key + timestamp + request_path + request_method(UPPER) + request_body
        // "timestamp is epoch seconds"
        var ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();

        // For example, key "k", timestamp "100", path "/x/", method "get" and an empty body give
        // the message "k100/x/GET".
        var m = $"{_apiKey}{ts}{path}{method.ToUpperInvariant()}{body}";
        var msgBytes = System.Text.Encoding.UTF8.GetBytes(m);

        // EnsureConfigured above guarantees _privateKey is non-null here.
        var sig = SignatureAlgorithm.Ed25519.Sign(_privateKey!, msgBytes);
        return (Convert.ToBase64String(sig), ts);
    }

    /// <summary>
    /// The body is serialized once and that same string is both signed and sent. GET calls pass
    /// null, sign an empty body and attach no content.
    /// </summary>
    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? bodyObj, CancellationToken ct)
    {
        // Use compact JSON (no indentation).
        var body = bodyObj is null ? "" : JsonConvert.SerializeObject(bodyObj);
        var (sigB64, ts) = Sign(method.Method, path, body);

        using var req = new HttpRequestMessage(method, path);
        req.Headers.TryAddWithoutValidation("x-api-key", _apiKey);
        req.Headers.TryAddWithoutValidation("x-timestamp", ts);
        req.Headers.TryAddWithoutValidation("x-signature", sigB64);
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        if (bodyObj is not null)
            req.Content = new StringContent(body, Encoding.UTF8, "application/json");

        using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        var raw = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

        // The exception text includes the status, the request body and the server's response body.
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException(
                $"Robinhood API {method.Method} {path} failed: {(int)resp.StatusCode} {resp.ReasonPhrase}.\n" +
                $"RequestBody: {body}\n" +
                $"ResponseBody: {raw}");

        // When T is string, the raw text is returned unparsed. Otherwise a blank body yields
        // default(T), which is null for JToken and dynamic, so callers reading properties off it
        // end up in their catch blocks.
        if (typeof(T) == typeof(string))
            return (T)(object)raw;

        return string.IsNullOrWhiteSpace(raw)
            ? default!
            : JsonConvert.DeserializeObject<T>(raw)!;
    }

    /// <summary>
    /// Uses the same signing and headers as SendAsync but returns the raw text. Failures come from
    /// EnsureSuccessStatusCode, whose exception message does not include the response body.
    /// </summary>
    private async Task<string> SendNoContentAsync(HttpMethod method, string path, object? bodyObj, CancellationToken ct)
    {
        var body = bodyObj is null ? "" : JsonConvert.SerializeObject(bodyObj);
        var (sigB64, ts) = Sign(method.Method, path, body);

        using var req = new HttpRequestMessage(method, path);
        req.Headers.TryAddWithoutValidation("x-api-key", _apiKey);
        req.Headers.TryAddWithoutValidation("x-timestamp", ts);
        req.Headers.TryAddWithoutValidation("x-signature", sigB64);
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        if (bodyObj is not null)
            req.Content = new StringContent(body, Encoding.UTF8, "application/json");

        using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        var raw = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        return raw;
    }

    /// <summary>
    /// Returns the first key whose value is non-blank. Non-string tokens are rendered with
    /// ToString, so the number 5 becomes "5" and an object becomes its JSON text.
    /// </summary>
    private static string? TryGetString(JToken tok, params string[] keys)
    {
        foreach (var key in keys)
        {
            var child = tok[key];
            if (child is null) continue;
            var s = child.Type == JTokenType.String ? child.Value<string>() : child.ToString();
            if (!string.IsNullOrWhiteSpace(s))
                return s;
        }
        return null;
    }

    /// <summary>
    /// Tries the keys in order. A key whose value is missing, non-numeric or throws during
    /// conversion is skipped and the next one is tried.
    /// </summary>
    private static decimal? TryGetDecimal(JToken tok, params string[] keys)
    {
        foreach (var key in keys)
        {
            var child = tok[key];
            if (child is null) continue;
            try
            {
                if (child.Type is JTokenType.Float or JTokenType.Integer)
                    return child.Value<decimal>();

                if (child.Type == JTokenType.String)
                {
                    var s = (child.Value<string>() ?? "").Trim();
                    // The invariant culture is tried first with thousands separators disallowed,
                    // so "1,5" is not read as 15 there. If that fails, the current culture's
                    // default parse runs, where "1,5" may become 1.5 or 15 depending on that
                    // culture.
                    if (decimal.TryParse(s, NumberStyles.Any & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var inv))
                        return inv;
                    if (decimal.TryParse(s, out var cur))
                        return cur;
                }
            }
            catch
            {
            }
        }
        return null;
    }

    /// <summary>
    /// Json.NET by default turns ISO-looking strings into Date tokens, so both Date and String
    /// tokens are accepted. A string without an offset is parsed in the current culture and taken
    /// as local time.
    /// </summary>
    private static DateTimeOffset? TryGetDate(JToken tok, params string[] keys)
    {
        foreach (var key in keys)
        {
            var child = tok[key];
            if (child is null) continue;
            try
            {
                if (child.Type == JTokenType.Date)
                    return (DateTimeOffset)child;

                if (child.Type == JTokenType.String)
                {
                    var s = (child.Value<string>() ?? "").Trim();
                    if (DateTimeOffset.TryParse(s, out var dto))
                        return dto;
                }
            }
            catch
            {
            }
        }
        return null;
    }

    public async Task<decimal> GetBuyingPowerAsync(CancellationToken ct)
    {
        EnsureConfigured();

        var accountsResp = await SendAsync<JToken>(HttpMethod.Get, "/api/v1/crypto/trading/accounts/", null, ct);

        // Uses the object itself, or the first element when the response is an array. Any other
        // shape is rejected.
        var acct = accountsResp as JObject
            ?? (accountsResp as JArray)?.FirstOrDefault() as JObject;

        if (acct is null)
            throw new InvalidOperationException("Unexpected account response from Robinhood (expected object/array).");

        // The first path that holds a parseable number wins, so buying_power is preferred over
        // cash when both exist. Dotted entries walk nested objects via JsonPath.
        string[] paths = new[]
        {
            "buying_power",
            "crypto_buying_power",
            "cash_available_for_withdrawal",
            "cash",
            "cash_balance",
            "account.buying_power",
            "account.crypto_buying_power",
            "balances.buying_power",
            "balances.crypto_buying_power",
            "cash_available"
        };

        foreach (var p in paths)
        {
            var node = JsonPath(acct, p);
            if (TryParseDecimal(node, out var v))
                return v;
        }

        // This fallback scans every nested property in document order. For example,
        // "Available_Buying_Power": "12.5" matches and returns 12.5.
        foreach (var prop in acct.Descendants().OfType<JProperty>())
        {
            var name = prop.Name.ToLowerInvariant();
            if (name.Contains("buying") && name.Contains("power") && TryParseDecimal(prop.Value, out var vv))
                return vv;
        }

        // Zero here means no recognizable field was found, which callers cannot tell apart from a
        // real zero balance.
        return 0m;
    }

    /// <summary>
    /// Base "BTC" and quote "USD" give the symbol "BTC-USD", placed unescaped in the query. The
    /// result is the midpoint, for example bid 100 and ask 102 give 101.
    /// </summary>
    public async Task<decimal> GetBestBidAskMidAsync(string baseAsset, string quoteAsset, CancellationToken ct)
    {
        EnsureConfigured();

        var symbol = baseAsset + "-" + quoteAsset;

        var resp = await SendAsync<dynamic>(
            HttpMethod.Get,
            $"/api/v1/crypto/marketdata/best_bid_ask/?symbol={symbol}",
            null,
            ct);

        try
        {
            // A missing property or a null response makes the dynamic conversion throw. The catch
            // turns that, like a non-positive price, into the 0 result.
            decimal bid = (decimal)resp.bid_price;
            decimal ask = (decimal)resp.ask_price;

            if (bid > 0m && ask > 0m)
                return (bid + ask) / 2m;
        }
        catch
        {
        }

        return 0m;
    }

    /// <summary>
    /// Prefers top-level quantity times price, for example 0.5 at 40000 gives 20000. If that fails
    /// it tries market_value, then returns 0.
    /// </summary>
    public async Task<decimal> GetHoldingsValueUsdAsync(string baseAsset, CancellationToken ct)
    {
        EnsureConfigured();

        var resp = await SendAsync<dynamic>(
            HttpMethod.Get,
            $"/api/v1/crypto/trading/holdings/?asset_code={baseAsset}",
            null,
            ct);

        try
        {
            decimal qty = (decimal)resp.quantity;
            decimal price = (decimal)resp.price;
            return qty * price;
        }
        catch
        {
        }

        try
        {
            return (decimal)resp.market_value;
        }
        catch
        {
        }

        return 0m;
    }

    /// <summary>
    /// Queries the same endpoint as GetHoldingsValueUsdAsync and returns 0 when quantity is missing
    /// or cannot be converted.
    /// </summary>
    public async Task<decimal> GetHoldingsQtyAsync(string baseAsset, CancellationToken ct)
    {
        EnsureConfigured();

        var resp = await SendAsync<dynamic>(
            HttpMethod.Get,
            $"/api/v1/crypto/trading/holdings/?asset_code={baseAsset}",
            null,
            ct);

        try
        {
            return (decimal)resp.quantity;
        }
        catch
        {
            return 0m;
        }
    }

    /// <summary>
    /// Every order method ends here. The parsed response is discarded, and HTTP failures surface as
    /// the HttpRequestException from SendAsync.
    /// </summary>
    private async Task PlaceCryptoOrderAsync(object payload, CancellationToken ct)
    {
        EnsureConfigured();

        await SendAsync<dynamic>(HttpMethod.Post, "/api/v1/crypto/trading/orders/", payload, ct);
    }

    /// <summary>
    /// Cuts toward zero, for example 1.23456 with 2 gives 1.23 and -1.239 gives -1.23.
    /// </summary>
    private static decimal TruncateDecimals(decimal value, int decimals)
    {
        if (decimals < 0) throw new ArgumentOutOfRangeException(nameof(decimals));

        var scale = (decimal)Math.Pow(10, decimals);
        return Math.Truncate(value * scale) / scale;
    }

    /// <summary>
    /// Rounds to the nearest multiple of step, with halves away from zero. For example, 0.123456785
    /// with step 0.00000001 gives 0.12345679. The final rounding keeps 8 places for that step and
    /// 18 for any other.
    /// </summary>
    private static decimal Quantize(decimal value, decimal step)
    {
        if (step <= 0m) throw new ArgumentOutOfRangeException(nameof(step));

        var q = Math.Round(value / step, 0, MidpointRounding.AwayFromZero) * step;

        int scale = step == 0.00000001m ? 8 : 18;
        return Math.Round(q, scale, MidpointRounding.AwayFromZero);
    }

    public async Task PlaceMarketOrderByAssetQuantityAsync(
        string baseAsset,
        string quoteAsset,
        string side,
        decimal assetQuantity,
        CancellationToken ct)
    {
        // Quantities below half a step, such as 0.000000004, round to zero and are rejected before
        // any request is made.
        var step = 0.00000001m;
        var qtyQ = Quantize(assetQuantity, step);
        if (qtyQ <= 0m) throw new ArgumentException("Quantity too small after rounding.", nameof(assetQuantity));

        // The format string prints at most eight decimals with no trailing zeros, so 0.10000000 is
        // sent as "0.1".
        var payload = new
        {
            client_order_id = Guid.NewGuid().ToString(),
            symbol = baseAsset + "-" + quoteAsset,
            side = side.ToLowerInvariant(),
            type = "market",
            market_order_config = new
            {
                asset_quantity = qtyQ.ToString("0.########", CultureInfo.InvariantCulture)
            }
        };

        await PlaceCryptoOrderAsync(payload, ct);
    }

    public async Task PlaceStopLossOrderAsync(
        string baseAsset,
        string quoteAsset,
        string side,
        decimal assetQuantity,
        decimal stopPrice,
        string timeInForce,
        CancellationToken ct)
    {
        // Quantity and prices are sent unrounded with the decimal's own scale, so 1.50m prints as
        // "1.50". Side and time in force are lowercased but not otherwise checked.
        var payload = new
        {
            client_order_id = Guid.NewGuid().ToString(),
            symbol = baseAsset + "-" + quoteAsset,
            side = side.ToLowerInvariant(),
            type = "stop_loss",
            stop_loss_order_config = new
            {
                asset_quantity = assetQuantity.ToString(CultureInfo.InvariantCulture),
                stop_price = stopPrice.ToString(CultureInfo.InvariantCulture),
                time_in_force = timeInForce.ToLowerInvariant()
            }
        };

        await PlaceCryptoOrderAsync(payload, ct);
    }

    public async Task PlaceStopLimitOrderAsync(
        string baseAsset,
        string quoteAsset,
        string side,
        decimal assetQuantity,
        decimal stopPrice,
        decimal limitPrice,
        string timeInForce,
        CancellationToken ct)
    {
        // Same shape as the stop-loss payload, plus limit_price inside stop_limit_order_config.
        var payload = new
        {
            client_order_id = Guid.NewGuid().ToString(),
            symbol = baseAsset + "-" + quoteAsset,
            side = side.ToLowerInvariant(),
            type = "stop_limit",
            stop_limit_order_config = new
            {
                asset_quantity = assetQuantity.ToString(CultureInfo.InvariantCulture),
                stop_price = stopPrice.ToString(CultureInfo.InvariantCulture),
                limit_price = limitPrice.ToString(CultureInfo.InvariantCulture),
                time_in_force = timeInForce.ToLowerInvariant()
            }
        };

        await PlaceCryptoOrderAsync(payload, ct);
    }

    public async Task PlaceLimitOrderAsync(
        string baseAsset,
        string quoteAsset,
        string side,
        decimal quantity,
        decimal limitPrice,
        string timeInForce,
        CancellationToken ct)
    {
        // The quantity goes into limit_order_config as asset_quantity, the same block
        // GetOpenLimitOrdersAsync reads back.
        var payload = new
        {
            client_order_id = Guid.NewGuid().ToString(),
            symbol = baseAsset + "-" + quoteAsset,
            side = side.ToLowerInvariant(),
            type = "limit",
            limit_order_config = new
            {
                asset_quantity = quantity.ToString(CultureInfo.InvariantCulture),
                limit_price = limitPrice.ToString(CultureInfo.InvariantCulture),
                time_in_force = timeInForce.ToLowerInvariant()
            }
        };

        await PlaceCryptoOrderAsync(payload, ct);
    }

    public async Task PlaceMarketOrderAsync(
        string baseAsset,
        string quoteAsset,
        string side,
        decimal notionalUsd,
        CancellationToken ct)
    {
        // Sizes the order by quote_amount instead of asset quantity, with no rounding applied.
        var payload = new
        {
            client_order_id = Guid.NewGuid().ToString(),
            symbol = baseAsset + "-" + quoteAsset,
            side = side.ToLowerInvariant(),
            type = "market",
            market_order_config = new
            {
                quote_amount = notionalUsd.ToString(CultureInfo.InvariantCulture)
            }
        };

        await PlaceCryptoOrderAsync(payload, ct);
    }

    /// <summary>
    /// Accepts a bare array, an object whose results is an array or a single entry, or a single
    /// order object with an id.
    /// </summary>
    public async Task<IReadOnlyList<BrokerOrder>> GetOpenLimitOrdersAsync(CancellationToken ct)
    {
        EnsureConfigured();

        var resp = await SendAsync<JToken>(HttpMethod.Get, "/api/v1/crypto/trading/orders/", null, ct);
        var rawOrders = new List<JToken>();

        if (resp is JArray arr)
        {
            rawOrders.AddRange(arr);
        }
        else if (resp is JObject root)
        {
            var results = root["results"];
            if (results is JArray resultsArr)
                rawOrders.AddRange(resultsArr);
            else if (results is not null)
                rawOrders.Add(results);
        }

        // A top-level object counts as one order only when nothing else was collected, so a
        // results wrapper is never added as an order itself.
        if (resp is JObject singleOrder && rawOrders.Count == 0 && singleOrder["id"] is not null)
            rawOrders.Add(singleOrder);

        var list = new List<BrokerOrder>();
        foreach (var tok in rawOrders.OfType<JObject>())
        {
            var type = (TryGetString(tok, "type") ?? "").ToLowerInvariant();
            var state = (TryGetString(tok, "state", "status") ?? "").ToLowerInvariant();
            // Both fields are compared in lowercase, so "LIMIT" and "Open" pass. An order with
            // neither state nor status is kept.
            if (type != "limit")
                continue;
            if (!string.IsNullOrWhiteSpace(state) && state != "open")
                continue;

            // Quantity, price and time in force come from limit_order_config when it exists.
            // Otherwise they come from the order's top level, with quantity and price as fallback
            // names.
            var cfg = tok["limit_order_config"] as JObject;
            var item = new BrokerOrder(
                TryGetString(tok, "id") ?? "",
                TryGetString(tok, "symbol") ?? "",
                TryGetString(tok, "side") ?? "",
                TryGetString(tok, "type") ?? "",
                TryGetString(tok, "state", "status") ?? "",
                TryGetDecimal(cfg ?? tok, "asset_quantity", "quantity"),
                TryGetDecimal(cfg ?? tok, "limit_price", "price"),
                TryGetString(cfg ?? tok, "time_in_force") ?? TryGetString(tok, "time_in_force"),
                TryGetDate(tok, "created_at", "created_at_utc", "created_at_timestamp"));
            list.Add(item);
        }

        // Orders without an id are dropped. The rest are sorted newest first, and undated ones go
        // last through MinValue.
        return list
            .Where(x => !string.IsNullOrWhiteSpace(x.Id))
            .OrderByDescending(x => x.CreatedAtUtc ?? DateTimeOffset.MinValue)
            .ToList();
    }

    public async Task CancelOrderAsync(string orderId, CancellationToken ct)
    {
        EnsureConfigured();

        if (string.IsNullOrWhiteSpace(orderId))
            throw new ArgumentException("orderId is required", nameof(orderId));

        // Sends an empty object, so the signed and sent body is "{}" rather than empty.
        await SendNoContentAsync(HttpMethod.Post, $"/api/v1/crypto/trading/orders/{orderId}/cancel/", new { }, ct);
    }

    /// <summary>
    /// Applies the same parsing rules as TryGetDecimal to a single token. On failure it returns
    /// false with value 0.
    /// </summary>
    internal static bool TryParseDecimal(JToken? token, out decimal value)
    {
        value = 0m;
        if (token is null)
            return false;

        try
        {
            if (token.Type == JTokenType.Float || token.Type == JTokenType.Integer)
            {
                value = token.Value<decimal>();
                return true;
            }

            if (token.Type == JTokenType.String)
            {
                var s = (token.Value<string>() ?? "").Trim();
                if (decimal.TryParse(s, NumberStyles.Any & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value))
                    return true;
                if (decimal.TryParse(s, out value))
                    return true;
            }
        }
        catch
        {
        }

        return false;
    }

    /// <summary>
    /// Follows dot-separated names, so "balances.buying_power" reads
    /// root["balances"]["buying_power"]. Any missing step returns null, and empty segments from
    /// doubled dots are skipped.
    /// </summary>
    internal static JToken? JsonPath(JToken root, string path)
    {
        JToken? current = root;
        foreach (var part in path.Split('.', StringSplitOptions.RemoveEmptyEntries))
        {
            current = current[part];
            if (current is null)
                return null;
        }
        return current;
    }
}
