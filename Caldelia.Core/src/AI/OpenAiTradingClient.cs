/*
 * Asks a chat-completions endpoint for a BUY, SELL or HOLD decision on a serialized market
 * snapshot and turns the reply into a TradingDecision. GetDecisionAsync joins the configured
 * prompt sections with a fixed output contract and posts a strict json_schema request. On a 400
 * response it retries once in plain JSON mode. The reply then passes through ParseResponse,
 * ExtractAssistantContent, ExtractJsonObject, NormalizeDecision and EnsureCompleteDecision, which
 * fill defaults, rescale probabilities, clamp sizes and gate BUY and SELL. A missing key, a
 * non-success status or a parse error yields a HOLD built by Hold, with the cause in Reason.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Caldelia.Core.AI
{
    /// <summary>
    /// OpenAI chat-completions client that forces the model's reply to match TradingDecision.
    /// Uses Structured Outputs (json_schema) when supported, and falls back to json_object JSON mode otherwise.
    /// </summary>
    public sealed class OpenAiTradingClient
    {
        // Override chat model (e.g. valid id from GET /v1/models: gpt-5.4, gpt-4o, gpt-5.4-mini, …)
        private const string DefaultModel = "gpt-5.4";

        /// <summary>
        /// Used for every request. When no client is passed, the constructor builds one whose base
        /// address comes from OPENAI_BASE_URL or the built-in default, so request paths stay
        /// relative.
        /// </summary>
        private readonly HttpClient _http;
        /// <summary>
        /// Optional. When it is null, or its Get returns null, GetDecisionAsync falls back to
        /// built-in prompt settings.
        /// </summary>
        private readonly ITradingAiSettingsProvider? _settings;
        /// <summary>
        /// Kept only for the IsConfigured check; the key itself travels in the Authorization header
        /// set in the constructor.
        /// </summary>
        private readonly string? _apiKey;

        /// <summary>
        /// False for a null, empty or whitespace key; GetDecisionAsync then returns a HOLD without
        /// making any network call.
        /// </summary>
        public bool IsConfigured => !string.IsNullOrWhiteSpace(_apiKey);

        public OpenAiTradingClient(string apiKey, ITradingAiSettingsProvider? settingsProvider = null, HttpClient? http = null)
        {
            _settings = settingsProvider;
            _apiKey = apiKey;
            // Relative paths such as "chat/completions" resolve under the base path only when the
            // base address ends with a slash, as the default does; without it the last path
            // segment would be replaced.
            _http = http ?? new HttpClient { BaseAddress = new Uri(Environment.GetEnvironmentVariable("OPENAI_BASE_URL") ?? "https://api.openai.com/v1/") };
            // The header is set on the client's default headers, so it applies to every request
            // sent through that client, including one passed in. A blank key leaves the header
            // unset.
            if (!string.IsNullOrWhiteSpace(apiKey))
            {
                _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
            }
        }

        /// <summary>
        /// Sends the snapshot as the user message. Statuses other than 400 become a HOLD naming the
        /// status code and up to 300 characters of the body. Exceptions thrown by PostAsync or by
        /// reading the body, including cancellation, are not caught here and reach the caller.
        /// </summary>
        public async Task<TradingDecision> GetDecisionAsync(object snapshot, CancellationToken ct = default)
        {
            if (!IsConfigured)
                return Hold("OpenAI API key not configured. Add OPENAI_API_KEY environment variable.");

            // Built-in settings: the model comes from OPENAI_MODEL or DefaultModel, followed by
            // fixed texts for the three prompt sections.
            var cfg = _settings?.Get() ?? new TradingAiSettings(
                Environment.GetEnvironmentVariable("OPENAI_MODEL") ?? DefaultModel,
                "Task: Internally forecast next price move, then return ONLY one valid JSON object. All fields below are required. Do not omit, rename, or add fields. Required JSON schema: {\"action\":\"BUY|SELL|HOLD\",\"size_pct\":0.000,\"stop_loss_pct\":null,\"take_profit_pct\":null,\"stop_loss\":null,\"take_profit\":null,\"probabilities\":{\"up\":0.333,\"down\":0.333,\"sideways\":0.334},\"expected_return_pct\":0.000,\"reason\":\"...\"}. ",
                "Conditional rules: If action is BUY, stop_loss_pct and take_profit_pct must be non-null. If action is SELL, stop_loss_pct must be non-null. If action is HOLD, stop_loss_pct, take_profit_pct, stop_loss, and take_profit must be null. Ignore extra input fields. If any required field is unknown, provide a safe default instead of omitting it.",
                "Risk control: Never exceed size_pct 0.25. If drawdown > 5% over last 24h, reduce size_pct by half. If volatility is high (ATR% or wide candle ranges), prefer HOLD or small size_pct (<=0.10). Before responding, self-check that your JSON contains action, size_pct, stop_loss_pct, take_profit_pct, stop_loss, take_profit, probabilities.up, probabilities.down, probabilities.sideways, expected_return_pct, and reason. Return JSON only."
            );
            // Blank sections are dropped before joining with blank lines, so a provider may leave
            // any section empty; the hard output contract always comes last.
            var systemContent = string.Join("\n\n", new[]
            {
                cfg.SystemPromptForecast,
                cfg.CoreActionRules,
                cfg.RiskControl,
                BuildHardOutputContract()
            }.Where(x => !string.IsNullOrWhiteSpace(x)));
            // A blank model from the settings falls back to OPENAI_MODEL and then to DefaultModel,
            // whether the settings came from a provider or from the built-in defaults.
            var model = !string.IsNullOrWhiteSpace(cfg.Model)
                ? cfg.Model!
                : Environment.GetEnvironmentVariable("OPENAI_MODEL") ?? DefaultModel;

            // Serialized with default System.Text.Json options, so property names keep their C#
            // casing in the text the model sees.
            var snapshotJson = JsonSerializer.Serialize(snapshot);
            var schemaPayload = BuildSchemaPayload(model, systemContent, snapshotJson);

            using var primaryResponse = await _http.PostAsync(
                "chat/completions",
                new StringContent(JsonSerializer.Serialize(schemaPayload), Encoding.UTF8, "application/json"),
                ct).ConfigureAwait(false);

            // The body is read before the status check so that a failure reason can quote it.
            var primaryResponseJson = await primaryResponse.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!primaryResponse.IsSuccessStatusCode)
            {
                // Only 400 is handled as the endpoint rejecting the json_schema format and
                // triggers the retry; any other status, such as 401 or 429, returns HOLD at once.
                if (primaryResponse.StatusCode != System.Net.HttpStatusCode.BadRequest)
                {
                    return Hold($"OpenAI request failed: {(int)primaryResponse.StatusCode} {primaryResponse.ReasonPhrase}. {Truncate(primaryResponseJson, 300)}");
                }
                // Same model and messages; only response_format changes, so field presence now
                // depends on the prompt and on EnsureCompleteDecision.
                var fallbackPayload = BuildJsonObjectPayload(model, systemContent, snapshotJson);
                using var fallbackResponse = await _http.PostAsync(
                    "chat/completions",
                    new StringContent(JsonSerializer.Serialize(fallbackPayload), Encoding.UTF8, "application/json"),
                    ct).ConfigureAwait(false);

                var fallbackResponseJson = await fallbackResponse.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                // A failure on the retry is reported the same way as a primary failure; there is
                // no third attempt.
                if (!fallbackResponse.IsSuccessStatusCode)
                {
                    return Hold($"OpenAI request failed: {(int)fallbackResponse.StatusCode} {fallbackResponse.ReasonPhrase}. {Truncate(fallbackResponseJson, 300)}");
                }
                return ParseResponse(fallbackResponseJson);
            }
            return ParseResponse(primaryResponseJson);
        }

        private static object BuildSchemaPayload(string model, string systemContent, string snapshotJson)
        {
            return new
            {
                model,
                messages = new object[]
                {
                    new { role = "system", content = systemContent },
                    new { role = "user", content = snapshotJson }
                },
                temperature = 0.2,
                response_format = new
                {
                    type = "json_schema",
                    json_schema = new
                    {
                        name = "trading_decision",
                        strict = true,
                        schema = new
                        {
                            type = "object",
                            additionalProperties = false,
                            properties = new
                            {
                                action = new { type = "string", @enum = new[] { "BUY", "SELL", "HOLD" } },
                                size_pct = new { type = "number" },
                                stop_loss_pct = new { type = new object[] { "number", "null" } },
                                take_profit_pct = new { type = new object[] { "number", "null" } },
                                stop_loss = new { type = new object[] { "number", "null" } },
                                take_profit = new { type = new object[] { "number", "null" } },
                                probabilities = new
                                {
                                    type = "object",
                                    additionalProperties = false,
                                    properties = new
                                    {
                                        up = new { type = "number" },
                                        down = new { type = "number" },
                                        sideways = new { type = "number" }
                                    },
                                    required = new[] { "up", "down", "sideways" }
                                },
                                expected_return_pct = new { type = "number" },
                                reason = new { type = "string" }
                            },
                            required = new[]
                            {
                                "action", "size_pct", "stop_loss_pct", "take_profit_pct", "stop_loss", "take_profit",
                                "probabilities", "expected_return_pct", "reason"
                            }
                        }
                    }
                }
            };
        }

        /// <summary>
        /// No schema is sent here, only JSON mode, so types and field names are checked later by
        /// NormalizeDecision and EnsureCompleteDecision.
        /// </summary>
        private static object BuildJsonObjectPayload(string model, string systemContent, string snapshotJson)
        {
            return new
            {
                model,
                messages = new object[]
                {
                    new { role = "system", content = systemContent },
                    new { role = "user", content = snapshotJson }
                },
                temperature = 0.2,
                response_format = new { type = "json_object" }
            };
        }

        /// <summary>
        /// The stop_loss_pct and take_profit_pct ranges stated here exist only as prompt text;
        /// parsing reads those fields without checking them against these ranges.
        /// </summary>
        private string BuildHardOutputContract()
        {
            return """

                HARD OUTPUT CONTRACT (NON-NEGOTIABLE):

                You MUST return a single valid JSON object with EXACTLY these fields:
                action, size_pct, stop_loss_pct, take_profit_pct, stop_loss, take_profit, probabilities, expected_return_pct, reason.

                No extra fields. No missing fields.

                CRITICAL BEHAVIOR RULES:

                - If action == "BUY":
                    - stop_loss_pct MUST NOT be null
                    - take_profit_pct MUST NOT be null
                    - stop_loss_pct must be between 0.01 and 0.10
                    - take_profit_pct must be between 0.02 and 0.20

                - If action == "SELL":
                    - stop_loss_pct MUST NOT be null
                    - stop_loss_pct must be between 0.01 and 0.10

                - If action == "HOLD":
                    - stop_loss_pct MUST be null
                    - take_profit_pct MUST be null
                    - stop_loss MUST be null
                    - take_profit MUST be null

                If these rules are violated, the response is INVALID.

                Return JSON only. No explanation outside JSON.

                """;
        }

        /// <summary>
        /// Any exception while parsing the response envelope becomes a HOLD carrying the exception
        /// message, for example invalid JSON or a first choice with no message property.
        /// </summary>
        private static TradingDecision ParseResponse(string responseJson)
        {
            try
            {
                using var doc = JsonDocument.Parse(responseJson);
                var content = ExtractAssistantContent(doc.RootElement);
                if (string.IsNullOrWhiteSpace(content))
                    return Hold("Model returned empty content.");

                return ParseAndNormalizeDecision(content);
            }
            catch (Exception ex)
            {
                return Hold("Model response parse error: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads choices[0].message.content. Returns null when choices is missing, is not an array
        /// or is empty, or when content is absent. String content is returned as is. An array is
        /// flattened into one string, and any other kind falls through to JsonElement.ToString.
        /// </summary>
        private static string? ExtractAssistantContent(JsonElement root)
        {
            if (!root.TryGetProperty("choices", out var choices) || choices.ValueKind != JsonValueKind.Array || choices.GetArrayLength() == 0)
                return null;

            var first = choices[0];
            // GetProperty throws when message is missing; ParseResponse catches the exception and
            // turns it into a HOLD.
            var msg = first.GetProperty("message");
            if (!msg.TryGetProperty("content", out var contentEl))
                return null;

            if (contentEl.ValueKind == JsonValueKind.String)
                return contentEl.GetString();

            if (contentEl.ValueKind == JsonValueKind.Array)
            {
                var sb = new StringBuilder();
                foreach (var part in contentEl.EnumerateArray())
                {
                    if (part.ValueKind == JsonValueKind.String)
                    {
                        sb.Append(part.GetString());
                        continue;
                    }

                    // The text property wins. Otherwise an object with type "text" and a string
                    // content property is used. Objects matching neither form add nothing.
                    if (part.ValueKind == JsonValueKind.Object)
                    {
                        // Common shape seen in compatible gateways: [{ "type":"text", "text":"..." }]
                        if (part.TryGetProperty("text", out var textEl) && textEl.ValueKind == JsonValueKind.String)
                            sb.Append(textEl.GetString());
                        else if (part.TryGetProperty("type", out var typeEl) &&
                                 typeEl.ValueKind == JsonValueKind.String &&
                                 string.Equals(typeEl.GetString(), "text", StringComparison.OrdinalIgnoreCase) &&
                                 part.TryGetProperty("content", out var contentPart) &&
                                 contentPart.ValueKind == JsonValueKind.String)
                        {
                            sb.Append(contentPart.GetString());
                        }
                    }
                }

                // An array with no usable text yields an empty string, which ParseResponse reports
                // as empty content.
                return sb.ToString();
            }

            return contentEl.ToString();
        }

        /// <summary>
        /// Text around the JSON, such as prose or markdown fences, is tolerated because only the
        /// first balanced object is parsed. Invalid JSON inside that object becomes a HOLD.
        /// </summary>
        private static TradingDecision ParseAndNormalizeDecision(string content)
        {
            var json = ExtractJsonObject(content);
            if (string.IsNullOrWhiteSpace(json))
                return Hold("Model returned no JSON object.");

            try
            {
                using var doc = JsonDocument.Parse(json);
                var normalized = NormalizeDecision(doc.RootElement);
                return EnsureCompleteDecision(normalized);
            }
            catch (Exception ex)
            {
                return Hold("Model output parse error: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads each field leniently. Numbers may arrive as JSON numbers or numeric strings. Size
        /// and expected return default to 0 when they are missing or unreadable. An unrecognized
        /// action becomes empty so that EnsureCompleteDecision infers one. Unknown fields are
        /// ignored.
        /// </summary>
        private static TradingDecision NormalizeDecision(JsonElement root)
        {
            Probabilities probabilities;
            if (root.TryGetProperty("probabilities", out var probsEl) && probsEl.ValueKind == JsonValueKind.Object)
            {
                probabilities = ParseProbabilities(probsEl);
            }
            else
            {
                probabilities = DefaultProbabilities();
            }

            var expectedReturn = GetDecimal(root, "expected_return_pct") ?? 0m;
            // For example, " buy " becomes "BUY", while "LONG" or a missing action becomes empty.
            var actionFromModel = NormalizeAction(GetString(root, "action"));
            var reasonFromModel = GetString(root, "reason") ?? string.Empty;

            return new TradingDecision
            {
                Action = actionFromModel,
                SizePct = GetDecimal(root, "size_pct") ?? 0m,
                StopLossPct = GetNullableDecimal(root, "stop_loss_pct"),
                TakeProfitPct = GetNullableDecimal(root, "take_profit_pct"),
                StopLoss = GetNullableDecimal(root, "stop_loss"),
                TakeProfit = GetNullableDecimal(root, "take_profit"),
                Probabilities = probabilities,
                ExpectedReturnPct = expectedReturn,
                Reason = reasonFromModel
            };
        }

        /// <summary>
        /// Order matters. Probabilities are normalized before any action is inferred, and size is
        /// clamped before the zero-size check, so a negative size_pct becomes 0 and turns BUY or
        /// SELL into HOLD. Stop-loss and take-profit values are passed through as parsed.
        /// </summary>
        private static TradingDecision EnsureCompleteDecision(TradingDecision decision)
        {
            decision ??= new TradingDecision();

            decision.Probabilities ??= DefaultProbabilities();
            NormalizeProbabilities(decision.Probabilities);

            if (string.IsNullOrWhiteSpace(decision.Action))
            {
                // Only a blank action is inferred; a valid action from the model is checked by the
                // gates below instead.
                decision.Action = InferAction(decision.Probabilities, decision.ExpectedReturnPct);
            }
            decision.Action = NormalizeAction(decision.Action);

            // Keeps extreme model values within ±999 before they are compared with the BUY and
            // SELL thresholds.
            decision.ExpectedReturnPct = Clamp(decision.ExpectedReturnPct, -999m, 999m);
            // For example, 0.4 becomes 0.25 and -0.1 becomes 0, matching the prompt's 0.25
            // ceiling.
            decision.SizePct = Clamp(decision.SizePct, 0m, 0.25m);

            if (string.IsNullOrWhiteSpace(decision.Reason))
            {
                decision.Reason = "Auto-filled: model omitted reason.";
            }

            // HOLD always ends with size 0, whatever size the model sent.
            if (decision.Action == "HOLD")
            {
                decision.SizePct = 0m;
            }
            else if (decision.SizePct == 0m)
            {
                // Reached only for BUY or SELL whose size clamped to 0; the note is appended to
                // the model's reason.
                decision.Action = "HOLD";
                decision.Reason += " Adjusted to HOLD because size_pct was zero.";
            }
            else if (decision.Action == "BUY")
            {
                // Both tests are strict. With up 0.5, down 0.3 and expected return 0.2 the BUY
                // stays; with expected return 0.1, or with up equal to down, it becomes HOLD with
                // size 0.
                var buyConditionValid = decision.Probabilities.Up > decision.Probabilities.Down &&
                                        decision.ExpectedReturnPct > 0.15m;
                if (!buyConditionValid)
                {
                    decision.Action = "HOLD";
                    decision.SizePct = 0m;
                    decision.Reason += " Adjusted to HOLD because BUY conditions were not met.";
                }
            }
            else if (decision.Action == "SELL")
            {
                // The threshold here is -0.05, while InferAction needs below -0.15. So with down
                // above up and expected return -0.10, a SELL sent by the model stays SELL, but a
                // blank action is inferred as HOLD.
                var sellConditionValid = decision.Probabilities.Down > decision.Probabilities.Up &&
                                         decision.ExpectedReturnPct < -0.05m;
                if (!sellConditionValid)
                {
                    decision.Action = "HOLD";
                    decision.SizePct = 0m;
                    decision.Reason += " Adjusted to HOLD because SELL conditions were not met.";
                }
            }

            return decision;
        }

        /// <summary>
        /// For each probability the first alias holding a readable number wins. If none is found
        /// the value is 0, and when all three are 0 NormalizeProbabilities falls back to the
        /// neutral split.
        /// </summary>
        private static Probabilities ParseProbabilities(JsonElement probsEl)
        {
            var up = GetDecimal(probsEl, "up") ?? GetDecimal(probsEl, "bullish") ?? 0m;
            var down = GetDecimal(probsEl, "down") ?? GetDecimal(probsEl, "bearish") ?? 0m;
            var sideways = GetDecimal(probsEl, "sideways") ??
                           GetDecimal(probsEl, "flat") ??
                           GetDecimal(probsEl, "neutral") ??
                           GetDecimal(probsEl, "range") ??
                           0m;

            var probabilities = new Probabilities { Up = up, Down = down, Sideways = sideways };
            NormalizeProbabilities(probabilities);
            return probabilities;
        }

        /// <summary>
        /// Clamps negatives to 0, then scales to a total of 1 at 3 decimal places. For example, 2,
        /// 1 and 1 have a sum of 4 and give 0.5, 0.25 and 0.25. Inputs of 1, 1 and 1 give 0.333 and
        /// 0.333, and Sideways takes the remainder, 0.334.
        /// </summary>
        private static void NormalizeProbabilities(Probabilities probs)
        {
            probs.Up = Math.Max(0m, probs.Up);
            probs.Down = Math.Max(0m, probs.Down);
            probs.Sideways = Math.Max(0m, probs.Sideways);

            var sum = probs.Up + probs.Down + probs.Sideways;
            // Because negatives are clamped first, input that is all negative also lands here.
            if (sum <= 0m)
            {
                // Fallback when model omits or mangles probabilities. Keep neutral.
                probs.Up = 0.333m;
                probs.Down = 0.333m;
                probs.Sideways = 0.334m;
                return;
            }

            // Scale to 1.0 and force 3 dp, then absorb rounding drift in Sideways.
            probs.Up = Math.Round(probs.Up / sum, 3, MidpointRounding.AwayFromZero);
            probs.Down = Math.Round(probs.Down / sum, 3, MidpointRounding.AwayFromZero);
            probs.Sideways = Math.Round(1.0m - probs.Up - probs.Down, 3, MidpointRounding.AwayFromZero);
            // Rounding can push Up plus Down above 1. For example, 0.9995 and 0.0005 round to
            // 1.000 and 0.001, which leaves Sideways at -0.001. Sideways is then set to 0 and Up
            // and Down are rescaled to 0.999 and 0.001.
            if (probs.Sideways < 0m)
            {
                probs.Sideways = 0m;
                var yesNoSum = probs.Up + probs.Down;
                if (yesNoSum > 0m)
                {
                    probs.Up = Math.Round(probs.Up / yesNoSum, 3, MidpointRounding.AwayFromZero);
                    probs.Down = Math.Round(1.0m - probs.Up, 3, MidpointRounding.AwayFromZero);
                }
                else
                {
                    probs.Up = 0.333m;
                    probs.Down = 0.333m;
                    probs.Sideways = 0.334m;
                }
            }
        }

        /// <summary>
        /// Returns a new instance on each call, because NormalizeProbabilities and
        /// EnsureCompleteDecision change probabilities in place.
        /// </summary>
        private static Probabilities DefaultProbabilities()
        {
            return new Probabilities
            {
                Up = 0.333m,
                Down = 0.333m,
                Sideways = 0.334m
            };
        }

        /// <summary>
        /// Uses strict comparisons, so equal Up and Down, or an expected return of exactly ±0.15,
        /// gives HOLD.
        /// </summary>
        private static string InferAction(Probabilities probabilities, decimal expectedReturnPct)
        {
            if (probabilities.Up > probabilities.Down && expectedReturnPct > 0.15m)
                return "BUY";
            if (probabilities.Down > probabilities.Up && expectedReturnPct < -0.15m)
                return "SELL";
            return "HOLD";
        }

        /// <summary>
        /// Trims and upper-cases the text with the invariant culture. Anything other than the three
        /// actions returns empty rather than null, which EnsureCompleteDecision treats as blank.
        /// </summary>
        private static string NormalizeAction(string? action)
        {
            action = (action ?? string.Empty).Trim().ToUpperInvariant();
            return action is "BUY" or "SELL" or "HOLD" ? action : string.Empty;
        }

        /// <summary>
        /// Returns null for a missing property, a JSON null, a number outside the decimal range or
        /// an unparsable string. Strings are parsed with NumberStyles.Any in the invariant culture,
        /// so "1,000.5" gives 1000.5 and "(2)" gives -2.
        /// </summary>
        private static decimal? GetNullableDecimal(JsonElement el, string name)
        {
            if (!el.TryGetProperty(name, out var v))
                return null;

            switch (v.ValueKind)
            {
                case JsonValueKind.Null:
                    return null;
                case JsonValueKind.Number:
                    if (v.TryGetDecimal(out var d)) return d;
                    break;
                case JsonValueKind.String:
                    if (decimal.TryParse(v.GetString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var sd))
                        return sd;
                    break;
            }

            return null;
        }

        /// <summary>
        /// Accepts the same inputs as GetNullableDecimal; callers supply the default through ??.
        /// </summary>
        private static decimal? GetDecimal(JsonElement el, string name)
        {
            if (!el.TryGetProperty(name, out var v))
                return null;

            if (v.ValueKind == JsonValueKind.Number && v.TryGetDecimal(out var d))
                return d;

            if (v.ValueKind == JsonValueKind.String &&
                decimal.TryParse(v.GetString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var d2))
                return d2;

            return null;
        }

        /// <summary>
        /// Non-string values come back as raw JSON text, so an action of 1 becomes "1", which
        /// NormalizeAction then rejects. A JSON null returns null.
        /// </summary>
        private static string? GetString(JsonElement el, string name)
        {
            if (!el.TryGetProperty(name, out var v))
                return null;

            return v.ValueKind switch
            {
                JsonValueKind.String => v.GetString(),
                JsonValueKind.Number => v.GetRawText(),
                JsonValueKind.True => "true",
                JsonValueKind.False => "false",
                JsonValueKind.Null => null,
                _ => v.GetRawText()
            };
        }

        /// <summary>
        /// Both bounds are inclusive: a value equal to min or max is returned unchanged.
        /// </summary>
        private static decimal Clamp(decimal value, decimal min, decimal max)
        {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        /// <summary>
        /// Returns the first balanced {...} in the text, or an empty string when there is no
        /// opening brace or the braces never balance. Braces inside string literals are ignored.
        /// For example, from: ok {"a":"}"} done, the result is {"a":"}"}.
        /// </summary>
        private static string ExtractJsonObject(string content)
        {
            if (string.IsNullOrWhiteSpace(content))
                return string.Empty;

            content = content.Trim();

            // remove markdown fences
            if (content.StartsWith("```") && content.EndsWith("```"))
            {
                var firstNewline = content.IndexOf('\n');
                if (firstNewline >= 0)
                {
                    // Drops the opening fence line, including any language tag after it.
                    content = content[(firstNewline + 1)..];
                }
                var lastFence = content.LastIndexOf("```");
                if (lastFence >= 0)
                {
                    content = content[..lastFence];
                }
                content = content.Trim();
            }

            var start = content.IndexOf('{');
            if (start < 0)
                return string.Empty;

            var depth = 0;
            var inString = false;
            var escaped = false;

            for (var i = start; i < content.Length; i++)
            {
                var c = content[i];

                if (escaped)
                {
                    escaped = false;
                    continue;
                }

                // A backslash skips the next character, so an escaped quote inside a string does
                // not end that string.
                if (c == '\\')
                {
                    escaped = true;
                    continue;
                }

                if (c == '"')
                {
                    inString = !inString;
                    continue;
                }

                if (inString)
                    continue;

                if (c == '{') depth++;
                if (c == '}') depth--;

                // The first character scanned is '{', so depth is at least 1 from then on. Depth
                // returns to 0 only on the brace that closes it.
                if (depth == 0)
                    return content.Substring(start, i - start + 1);
            }

            return string.Empty;
        }

        /// <summary>
        /// Size is 0, all price and percent fields are null, and probabilities are neutral, so
        /// callers can treat the result like any other decision.
        /// </summary>
        private static TradingDecision Hold(string reason)
        {
            return new TradingDecision
            {
                Action = "HOLD",
                SizePct = 0m,
                StopLossPct = null,
                TakeProfitPct = null,
                StopLoss = null,
                TakeProfit = null,
                Probabilities = DefaultProbabilities(),
                ExpectedReturnPct = 0m,
                Reason = reason
            };
        }

        /// <summary>
        /// A null value gives an empty string. For a longer value the result is maxLen characters
        /// plus "...", at most maxLen + 3 characters.
        /// </summary>
        private static string Truncate(string value, int maxLen)
        {
            if (string.IsNullOrEmpty(value) || value.Length <= maxLen) return value ?? string.Empty;
            return value.Substring(0, maxLen) + "...";
        }
    }
}
