/*
 * Runs OpenAiTradingClient.GetDecisionAsync against a loopback server that plays the
 * chat-completions endpoint. The tests check the request it sends, its fallback from json_schema
 * to json_object after a 400, the HOLD decision it returns on each failure, and the rules it
 * applies to the model's answer.
 */
using Caldelia.Core.AI;

namespace Caldelia.Core.Tests;

public sealed class OpenAiTradingClientTests
{
    private const string Buy = """{"action":"BUY","size_pct":0.1,"stop_loss_pct":2,"take_profit_pct":4,"stop_loss":null,"take_profit":null,"probabilities":{"up":0.6,"down":0.2,"sideways":0.2},"expected_return_pct":1.5,"reason":"trend up"}""";

    private static async Task<(TradingDecision Decision, List<RecordedRequest> Requests)> DecideAsync(
        Func<int, (int, string)> answer, string apiKey = "sk-test")
    {
        // The call counter lets an answer differ between the first request and the retry; the
        // server is disposed when the helper returns, after its requests have been copied out.
        var calls = 0;
        using var server = new LoopbackServer(_ => answer(calls++));
        var decision = await new OpenAiTradingClient(apiKey, null, server.Client("v1/")).GetDecisionAsync(new { Price = 50000 });
        return (decision, server.Requests);
    }

    [Fact]
    public async Task StructuredOutputDecisionIsParsed()
    {
        var (d, requests) = await DecideAsync(_ => (200, TradingEngineTests.Chat(Buy)));

        var request = Assert.Single(requests);
        Assert.Equal("/v1/chat/completions", request.PathAndQuery);
        Assert.Equal("Bearer sk-test", request.Headers["Authorization"]);
        Assert.Contains("\"type\":\"json_schema\"", request.Body);
        Assert.Contains("{\\u0022Price\\u0022:50000}", request.Body);
        Assert.Equal(("BUY", 0.1m, 2m, 4m, 1.5m, "trend up"), (d.Action, d.SizePct, d.StopLossPct, d.TakeProfitPct, d.ExpectedReturnPct, d.Reason));
        Assert.Equal((0.6m, 0.2m, 0.2m), (d.Probabilities.Up, d.Probabilities.Down, d.Probabilities.Sideways));
    }

    [Fact]
    public async Task BadRequestIsRetriedInJsonObjectMode()
    {
        var (d, requests) = await DecideAsync(call => call == 0 ? (400, """{"error":{"message":"json_schema unsupported"}}""") : (200, TradingEngineTests.Chat(Buy)));

        Assert.Equal(2, requests.Count);
        Assert.Contains("\"response_format\":{\"type\":\"json_object\"}", requests[1].Body);
        Assert.Equal("BUY", d.Action);
    }

    [Theory]
    [InlineData("", 200, "unused", "OpenAI API key not configured.")]
    [InlineData("sk-test", 500, "{}", "OpenAI request failed: 500")]
    [InlineData("sk-test", 400, "{}", "OpenAI request failed: 400")]
    [InlineData("sk-test", 200, "not json", "Model response parse error:")]
    [InlineData("sk-test", 200, """{"choices":[{"message":{"content":"no object here"}}]}""", "Model returned no JSON object.")]
    public async Task FailuresBecomeHold(string apiKey, int status, string reply, string reason)
    {
        var (d, requests) = await DecideAsync(_ => (status, reply), apiKey);

        Assert.Equal(("HOLD", 0m), (d.Action, d.SizePct));
        Assert.StartsWith(reason, d.Reason);
        // No key means no request at all; a 400 is retried once in json_object mode and so costs
        // two requests, while other statuses cost one.
        Assert.Equal(apiKey == "" ? 0 : status == 400 ? 2 : 1, requests.Count);
    }

    [Theory]
    [InlineData("""{"action":"buy","size_pct":0.4,"probabilities":{"up":2,"down":1,"sideways":1},"expected_return_pct":1,"reason":"r"}""", "BUY", "0.25", "r")]
    [InlineData("""{"action":"BUY","size_pct":0.1,"probabilities":{"up":0.5,"down":0.3,"sideways":0.2},"expected_return_pct":0.1,"reason":"r"}""", "HOLD", "0", "r Adjusted to HOLD because BUY conditions were not met.")]
    [InlineData("""{"action":"SELL","size_pct":0.1,"probabilities":{"up":0.5,"down":0.3,"sideways":0.2},"expected_return_pct":-1,"reason":"r"}""", "HOLD", "0", "r Adjusted to HOLD because SELL conditions were not met.")]
    [InlineData("""{"action":"SELL","size_pct":0,"probabilities":{"up":0.1,"down":0.8,"sideways":0.1},"expected_return_pct":-1}""", "HOLD", "0", "Auto-filled: model omitted reason. Adjusted to HOLD because size_pct was zero.")]
    [InlineData("""```json\n{"action":"maybe","size_pct":"0.2","probabilities":{"bearish":3,"bullish":1},"expected_return_pct":-0.5,"reason":"r"}\n```""", "SELL", "0.2", "r")]
    public async Task DecisionRulesAreApplied(string content, string action, string size, string reason)
    {
        // In order, the cases show: a lowercase action is upper-cased, size 0.4 is capped at 0.25
        // and probabilities 2/1/1 are normalized; weak BUY and SELL are turned into HOLD; a
        // missing reason is filled in and zero size forces HOLD; a fenced block is unwrapped, a
        // string size is read and the unknown action ends as SELL. The Replace turns the literal
        // \n of the raw strings into real newlines.
        var (d, _) = await DecideAsync(_ => (200, TradingEngineTests.Chat(content.Replace("\\n", "\n"))));

        Assert.Equal((action, decimal.Parse(size, System.Globalization.CultureInfo.InvariantCulture), reason), (d.Action, d.SizePct, d.Reason));
        // Every case, including the one with only bearish and bullish keys, must end with
        // probabilities summing to 1.
        Assert.Equal(1m, d.Probabilities.Up + d.Probabilities.Down + d.Probabilities.Sideways);
    }
}
