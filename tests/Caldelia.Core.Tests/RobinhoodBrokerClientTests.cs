/*
 * Drives RobinhoodBrokerClient against a loopback server that answers by path, with credentials
 * passed through environment variables set by EnvScope. The main test makes each kind of call
 * once, then checks the values read, the JSON bodies posted and that the test key's public half
 * verifies the Ed25519 signature on every request. The other tests check that an error answer
 * throws with both the sent and received bodies, and that bad settings fail before any request is
 * made.
 */
using System.Text;
using Caldelia.Core.Broker;
using NSec.Cryptography;

namespace Caldelia.Core.Tests;

/// <summary>
/// Joins the Environment collection because EnvScope changes process-wide variables that tests
/// running in parallel would see.
/// </summary>
[Collection("Environment")]
public sealed class RobinhoodBrokerClientTests
{
    /// <summary>
    /// Any request not matched below, which here means each POST, gets 201 with an empty object.
    /// </summary>
    private static (int, string) Answer(RecordedRequest r) => r.PathAndQuery switch
    {
        "/api/v1/crypto/trading/accounts/" => (200, """[{"account":{"buying_power":"1234.5"}}]"""),
        "/api/v1/crypto/marketdata/best_bid_ask/?symbol=BTC-USD" => (200, """{"bid_price":100,"ask_price":"102"}"""),
        "/api/v1/crypto/trading/holdings/?asset_code=BTC" => (200, """{"quantity":"0.5","price":100}"""),
        "/api/v1/crypto/trading/orders/" when r.Method == "GET" => (200, """
            {"results":[
              {"id":"old","symbol":"BTC-USD","side":"buy","type":"limit","state":"open","created_at":"2026-01-01T00:00:00Z","limit_order_config":{"asset_quantity":"0.1","limit_price":"90","time_in_force":"gtc"}},
              {"id":"new","symbol":"BTC-USD","side":"sell","type":"limit","state":"open","created_at":"2026-02-01T00:00:00Z","limit_order_config":{"asset_quantity":"0.2","limit_price":"110","time_in_force":"gtc"}},
              {"id":"done","symbol":"BTC-USD","side":"buy","type":"limit","state":"filled","created_at":"2026-03-01T00:00:00Z"},
              {"id":"stop","symbol":"BTC-USD","side":"sell","type":"stop_loss","state":"open","created_at":"2026-03-01T00:00:00Z"}]}
            """),
        _ => (201, "{}")
    };

    private static EnvScope SignedBy(Key key, LoopbackServer server) => new(
        ("RH_API_KEY", "rh-key"),
        ("RH_API_PRIVKEY_B64", SigningKeys.PrivateKeyBase64(key)),
        ("RH_API_BASE_URL", server.BaseUrl));

    [Fact]
    public async Task EveryCallIsSignedAndAnswersAreRead()
    {
        using var key = SigningKeys.Create();
        using var server = new LoopbackServer(Answer);
        using var env = SignedBy(key, server);
        IBrokerClient broker = new RobinhoodBrokerClient();

        Assert.Equal(1234.5m, await broker.GetCashAsync());
        // A bid of 100 and an ask of 102 give the midpoint 101.
        Assert.Equal(101m, await broker.GetPriceAsync("BTC", "USD"));
        // 0.5 held at price 100 is worth 50.
        Assert.Equal(50m, await broker.GetHoldingsValueUsdAsync("BTC"));
        Assert.Equal(0.5m, await broker.GetHoldingsQtyAsync("BTC"));
        // 0.123456789 must be sent as 0.12345679, rounded to eight places; mixed-case sides and
        // time-in-force values must be sent lower-case.
        await broker.PlaceMarketOrderByAssetQuantityAsync("BTC", "USD", "BUY", 0.123456789m);
        await broker.PlaceMarketOrderAsync("BTC", "USD", "Sell", 25m);
        await broker.PlaceLimitOrderAsync("BTC", "USD", "buy", 0.1m, 90m, "GTC");
        await broker.PlaceStopLossOrderAsync("BTC", "USD", "sell", 0.1m, 80m, "gtc");
        await broker.PlaceStopLimitOrderAsync("BTC", "USD", "sell", 0.1m, 80m, 79.5m, "gtc");
        var open = await broker.GetOpenLimitOrdersAsync();
        await broker.CancelOrderAsync("new");

        // Of the four orders only the two open limit orders are kept, newest created_at first.
        Assert.Equal(new[] { "new", "old" }, open.Select(o => o.Id));
        Assert.Equal(new BrokerOrder("new", "BTC-USD", "sell", "limit", "open", 0.2m, 110m, "gtc", DateTimeOffset.Parse("2026-02-01T00:00:00Z")), open[0]);

        var posts = server.Requests.Where(r => r.Method == "POST").ToList();
        Assert.Equal(
            new[] { "/api/v1/crypto/trading/orders/", "/api/v1/crypto/trading/orders/", "/api/v1/crypto/trading/orders/", "/api/v1/crypto/trading/orders/", "/api/v1/crypto/trading/orders/", "/api/v1/crypto/trading/orders/new/cancel/" },
            posts.Select(r => r.PathAndQuery));
        Assert.Contains("\"side\":\"buy\",\"type\":\"market\",\"market_order_config\":{\"asset_quantity\":\"0.12345679\"}", posts[0].Body);
        Assert.StartsWith("{\"client_order_id\":", posts[1].Body);
        Assert.Contains("\"side\":\"sell\",\"type\":\"market\",\"market_order_config\":{\"quote_amount\":\"25\"}", posts[1].Body);
        Assert.Contains("\"limit_order_config\":{\"asset_quantity\":\"0.1\",\"limit_price\":\"90\",\"time_in_force\":\"gtc\"}", posts[2].Body);
        Assert.Contains("\"stop_loss_order_config\":{\"asset_quantity\":\"0.1\",\"stop_price\":\"80\",\"time_in_force\":\"gtc\"}", posts[3].Body);
        Assert.Contains("\"stop_limit_order_config\":{\"asset_quantity\":\"0.1\",\"stop_price\":\"80\",\"limit_price\":\"79.5\",\"time_in_force\":\"gtc\"}", posts[4].Body);
        Assert.Equal("{}", posts[5].Body);

        foreach (var r in server.Requests)
        {
            Assert.Equal("rh-key", r.Headers["x-api-key"]);
            // The signed message is the API key, timestamp, path with query, method and body, in
            // that order.
            var signed = Encoding.UTF8.GetBytes($"rh-key{r.Headers["x-timestamp"]}{r.PathAndQuery}{r.Method}{r.Body}");
            Assert.True(SignatureAlgorithm.Ed25519.Verify(key.PublicKey, signed, Convert.FromBase64String(r.Headers["x-signature"]!)), r.PathAndQuery);
        }
    }

    [Fact]
    public async Task FailedCallThrowsWithBothBodies()
    {
        using var key = SigningKeys.Create();
        using var server = new LoopbackServer(_ => (400, """{"detail":"Insufficient buying power."}"""));
        using var env = SignedBy(key, server);

        var ex = await Assert.ThrowsAsync<HttpRequestException>(() => new RobinhoodBrokerClient().PlaceMarketOrderByAssetQuantityAsync("BTC", "USD", "buy", 1m));

        Assert.Contains("400", ex.Message);
        // The message must quote the request body that was sent (quantity 1 written as "1") as
        // well as the error body returned.
        Assert.Contains("\"asset_quantity\":\"1\"", ex.Message);
        Assert.Contains("Insufficient buying power.", ex.Message);
    }

    [Theory]
    [InlineData("", "", "Robinhood API key is missing. Set RH_API_KEY.")]
    [InlineData("rh-key", " ", "Robinhood private key is missing. Set RH_API_PRIVKEY_B64.")]
    [InlineData("rh-key", "not base64!", "Robinhood private key is not valid base64.")]
    [InlineData("rh-key", "AAECAw==", "Robinhood private key decoded to 4 bytes.")]
    public async Task ConfigurationErrorsAreRaisedBeforeAnyRequest(string apiKey, string privateKey, string message)
    {
        using var server = new LoopbackServer(_ => (200, "{}"));
        using var env = new EnvScope(("RH_API_KEY", apiKey), ("RH_API_PRIVKEY_B64", privateKey), ("RH_API_BASE_URL", server.BaseUrl));

        // GetCashAsync only triggers the check; each case must throw before the server sees any
        // request.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => new RobinhoodBrokerClient().GetCashAsync());

        Assert.StartsWith(message, ex.Message);
        Assert.Empty(server.Requests);
    }
}
