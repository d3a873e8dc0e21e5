/*
 * Immutable broker-order record; id, quantity, limit price, time in force and creation time are
 * nullable.
 */
namespace Caldelia.Core.Broker;

public sealed record BrokerOrder(
    string? Id,
    string Symbol,
    string Side,
    string Type,
    string State,
    decimal? Quantity,
    decimal? LimitPrice,
    string? TimeInForce,
    DateTimeOffset? CreatedAtUtc);
