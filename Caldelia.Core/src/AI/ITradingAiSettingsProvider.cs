/*
 * Hands the trading client its model name and system-prompt sections.
 */
namespace Caldelia.Core.AI
{
    /// <summary>OpenAI chat configuration.</summary>
    public interface ITradingAiSettingsProvider
    {
        TradingAiSettings Get();
    }
}
