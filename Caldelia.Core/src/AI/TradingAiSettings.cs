namespace Caldelia.Core.AI;

/// <summary>
/// Settings for trading AI prompts including system prompts and risk rules.
/// </summary>
/// <param name="Model">AI model to use</param>
/// <param name="SystemPromptForecast">System prompt for price forecasting</param>
/// <param name="CoreActionRules">Trading action rules</param>
/// <param name="RiskControl">Risk management rules</param>
public sealed record TradingAiSettings(
    string Model,
    string SystemPromptForecast,
    string CoreActionRules,
    string RiskControl
);
