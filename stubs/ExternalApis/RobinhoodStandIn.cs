// Stand-in for Robinhood's crypto trading API under /api/v1/crypto/: Ed25519-signed requests, one
// account in memory whose market orders fill at once at the price file's last price, and resting
// limit, stop-loss and stop-limit orders that can be listed and cancelled.
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using NSec.Cryptography;

namespace ExternalApis;

static class RobinhoodStandIn
{
    private sealed class Account
    {
        public decimal Cash;
        public decimal Quantity;
        public readonly List<JsonObject> Orders = new();
    }

    public static void Map(WebApplication app, PriceFile prices)
    {
        var apiKey = app.Configuration["Robinhood:ApiKey"] ?? "";
        var publicKey = PublicKey.Import(
            SignatureAlgorithm.Ed25519,
            Convert.FromBase64String(app.Configuration["Robinhood:PublicKeyB64"] ?? ""),
            KeyBlobFormat.RawPublicKey);
        var account = new Account { Cash = app.Configuration.GetValue("Robinhood:StartingCash", 10000m) };

        // Every call is checked: the API key, then the signature over API key + timestamp + path
        // with query + METHOD + body.
        app.UseWhen(ctx => ctx.Request.Path.StartsWithSegments("/api/v1/crypto"), branch => branch.Use(async (ctx, next) =>
        {
            ctx.Request.EnableBuffering();
            var body = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
            ctx.Request.Body.Position = 0;
            ctx.Items["body"] = body;

            var req = ctx.Request;
            var message = $"{req.Headers["x-api-key"]}{req.Headers["x-timestamp"]}{req.Path}{req.QueryString}{req.Method.ToUpperInvariant()}{body}";
            byte[] signature;
            try { signature = Convert.FromBase64String(req.Headers["x-signature"].ToString()); }
            catch (FormatException) { signature = []; }
            if (req.Headers["x-api-key"] != apiKey || !SignatureAlgorithm.Ed25519.Verify(publicKey, Encoding.UTF8.GetBytes(message), signature))
            {
                await Results.Json(new { detail = "Invalid API key or signature." }, statusCode: 401).ExecuteAsync(ctx);
                return;
            }
            await next();
        }));

        app.MapGet("/api/v1/crypto/trading/accounts/", () =>
        {
            lock (account)
                return Results.Json(new { account_number = "STAND-IN-1", status = "active", buying_power = account.Cash, buying_power_currency = "USD" });
        });

        app.MapGet("/api/v1/crypto/marketdata/best_bid_ask/", (string symbol) =>
        {
            var price = prices.LastPrice();
            // Bid and ask are always the last price minus and plus 0.05 percent, a fixed spread,
            // where the real API quotes them from the live market.
            return Results.Json(new { symbol, price, bid_price = price * 0.9995m, ask_price = price * 1.0005m });
        });

        app.MapGet("/api/v1/crypto/trading/holdings/", (string asset_code) =>
        {
            lock (account)
                return Results.Json(new { asset_code, quantity = account.Quantity, price = prices.LastPrice() });
        });

        app.MapGet("/api/v1/crypto/trading/orders/", () =>
        {
            lock (account)
                return Results.Json(new { results = account.Orders.Select(o => o.DeepClone()).ToList() });
        });

        IResult PlaceOrder(HttpContext ctx) => PlaceOrderIn(account, prices.LastPrice(), (string)ctx.Items["body"]!);
        app.MapPost("/api/v1/crypto/trading/orders/", PlaceOrder);

        app.MapPost("/api/v1/crypto/trading/orders/{id}/cancel/", (string id) =>
        {
            lock (account)
            {
                var order = account.Orders.FirstOrDefault(o => (string?)o["id"] == id);
                if (order is null)
                    return Results.Json(new { detail = "Order not found." }, statusCode: 404);
                if ((string?)order["state"] != "open")
                    return Results.Json(new { detail = $"Order is {order["state"]} and cannot be canceled." }, statusCode: 400);
                order["state"] = "canceled";
                return Results.Json(new { });
            }
        });
    }

    /// <summary>
    /// Market orders (by asset_quantity or by quote_amount) fill at once at the last price; other
    /// types rest open. A buy needs the cash for quantity times its price, a sell the holdings.
    /// </summary>
    private static IResult PlaceOrderIn(Account account, decimal lastPrice, string body)
    {
        var order = JsonNode.Parse(body) as JsonObject ?? new JsonObject();
        var type = (string?)order["type"] ?? "";
        var side = (string?)order["side"] ?? "";
        var config = order[$"{type}_order_config"] as JsonObject;
        decimal Read(JsonNode? node) => decimal.TryParse(node?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0m;

        var quantity = config?["quote_amount"] is { } amount ? Math.Round(Read(amount) / lastPrice, 8) : Read(config?["asset_quantity"]);
        var price = type switch
        {
            "market" => lastPrice,
            "limit" or "stop_limit" => Read(config?["limit_price"]),
            "stop_loss" => Read(config?["stop_price"]),
            _ => 0m
        };
        if (quantity <= 0m || price <= 0m || side is not ("buy" or "sell"))
            return Results.Json(new { detail = "Invalid order." }, statusCode: 400);

        lock (account)
        {
            if (side == "buy" && quantity * price > account.Cash)
                return Results.Json(new { detail = "Insufficient buying power." }, statusCode: 400);
            if (side == "sell" && quantity > account.Quantity)
                return Results.Json(new { detail = "Insufficient holdings." }, statusCode: 400);

            // Only market orders change cash and holdings here: limit, stop-loss and stop-limit
            // orders stay open until cancelled and never fill or trigger, unlike the real API,
            // where such orders execute once the market reaches their price.
            if (type == "market")
            {
                var sign = side == "buy" ? 1m : -1m;
                account.Cash -= sign * quantity * price;
                account.Quantity += sign * quantity;
            }
            var placed = new JsonObject
            {
                ["id"] = Guid.NewGuid().ToString(),
                ["client_order_id"] = (string?)order["client_order_id"],
                ["symbol"] = (string?)order["symbol"],
                ["side"] = side,
                ["type"] = type,
                ["state"] = type == "market" ? "filled" : "open",
                ["created_at"] = DateTimeOffset.UtcNow.ToString("O"),
                ["average_price"] = type == "market" ? price : null,
                ["filled_asset_quantity"] = type == "market" ? quantity : 0m,
                [$"{type}_order_config"] = config?.DeepClone() ?? new JsonObject { ["asset_quantity"] = quantity }
            };
            account.Orders.Add(placed);
            return Results.Json(placed, statusCode: 201);
        }
    }
}
