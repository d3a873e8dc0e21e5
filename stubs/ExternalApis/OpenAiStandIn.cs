// Stand-in for OpenAI chat completions: POST /v1/chat/completions answers a trading decision
// computed from the engine's snapshot in the user message, in the client's JSON contract.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ExternalApis;

static class OpenAiStandIn
{
    public static void Map(WebApplication app)
    {
        var noStructuredOutputs = (app.Configuration["OpenAi:ModelsWithoutStructuredOutputs"] ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        app.MapPost("/v1/chat/completions", async (HttpRequest request) =>
        {
            var auth = request.Headers.Authorization.ToString();
            // Any non-empty bearer token is accepted, unlike OpenAI, which answers 401 for a key
            // it does not know.
            if (!auth.StartsWith("Bearer ", StringComparison.Ordinal) || auth.Length <= "Bearer ".Length)
                return Results.Json(new { error = new { message = "You didn't provide an API key.", type = "invalid_request_error" } }, statusCode: 401);

            var body = (await JsonNode.ParseAsync(request.Body))!;
            var model = (string?)body["model"] ?? "";
            if ((string?)body["response_format"]?["type"] == "json_schema" && noStructuredOutputs.Contains(model))
                return Results.Json(new { error = new { message = $"response_format json_schema is not supported with model {model}.", type = "invalid_request_error" } }, statusCode: 400);

            var user = body["messages"]!.AsArray().LastOrDefault(m => (string?)m?["role"] == "user");
            var snapshot = JsonNode.Parse((string?)user?["content"] ?? "{}");
            var content = JsonSerializer.Serialize(Decide(snapshot));
            return Results.Json(new
            {
                id = "chatcmpl-" + Guid.NewGuid().ToString("N"),
                @object = "chat.completion",
                model,
                choices = new[] { new { index = 0, message = new { role = "assistant", content }, finish_reason = "stop" } }
            });
        });
    }

    /// <summary>
    /// BUY with a stop and a take-profit when the MACD histogram is above 0 and no position is
    /// open; SELL when it is below 0 and one is open; HOLD otherwise.
    /// </summary>
    private static object Decide(JsonNode? snapshot)
    {
        var hist = snapshot?["indicators"]?["MacdHist"]?.GetValue<double>() ?? 0d;
        var isOpen = snapshot?["position"]?["IsOpen"]?.GetValue<bool>() ?? false;
        if (hist > 0d && !isOpen)
            return Decision("BUY", 0.1, 2.0, 4.0, (0.6, 0.2, 0.2), 1.5, $"MACD histogram {hist:0.####} is above 0 and no position is open.");
        if (hist < 0d && isOpen)
            return Decision("SELL", 0.25, 2.0, null, (0.2, 0.6, 0.2), -1.0, $"MACD histogram {hist:0.####} is below 0 with a position open.");
        return Decision("HOLD", 0, null, null, (0.3, 0.3, 0.4), 0, $"MACD histogram {hist:0.####} gives no entry or exit.");
    }

    private static object Decision(string action, double size, double? stopPct, double? takeProfitPct, (double Up, double Down, double Sideways) p, double expected, string reason) => new
    {
        action,
        size_pct = size,
        stop_loss_pct = stopPct,
        take_profit_pct = takeProfitPct,
        stop_loss = (double?)null,
        take_profit = (double?)null,
        probabilities = new { up = p.Up, down = p.Down, sideways = p.Sideways },
        expected_return_pct = expected,
        reason
    };
}
