/*
 * Defines an immutable record for one trade, with nullable broker order id, decision reason,
 * expected return and creator.
 */
using System;

namespace Caldelia.Core.Portfolio;

public sealed record TradeRow(
    long Id,
    string Symbol,
    string Side,
    double Quantity,
    double Price,
    DateTime TimestampUtc,
    string Mode,
    bool IsSimulated,
    string? BrokerOrderId,
    string? DecisionReason,
    double? DecisionExpectedReturnPct,
    string? CreatedBy);
