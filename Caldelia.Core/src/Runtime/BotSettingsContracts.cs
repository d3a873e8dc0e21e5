/*
 * Immutable records for bot runtime flags and price-triggered protective order rules.
 */
namespace Caldelia.Core.Runtime;

public sealed record BotRuntimeSettings(
    int CycleSeconds,
    bool IsPaused,
    bool LiveTradingEnabled);

/// <summary>
/// Amounts are decimal here, unlike TradeRow's double fields; limit and stop prices may be null.
/// </summary>
public sealed record ProtectiveOrderRule(
    string Symbol,
    string Side,
    string TriggerOp,
    decimal TriggerPrice,
    string OrderType,
    decimal Quantity,
    decimal? LimitPrice,
    decimal? StopPrice,
    string TimeInForce);
