/*
 * Adapts a trading API wrapper to the IBrokerClient interface by forwarding every call, with its
 * arguments and cancellation token in the same order, to one wrapper instance created in the
 * constructor. Nothing here adds validation, conversion, retries or error handling, so results and
 * exceptions come straight from the wrapper.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Caldelia.Core.Broker;

public sealed class RobinhoodBrokerClient : IBrokerClient
{
    /// <summary>
    /// The one wrapper instance this client uses; it is never replaced, so all calls share whatever
    /// state it holds.
    /// </summary>
    private readonly RobinhoodTradingApi _api;
    public RobinhoodBrokerClient()
    {
        // No arguments are passed, so callers cannot supply a different wrapper or its settings.
        _api = new RobinhoodTradingApi();
    }

    /// <summary>
    /// Cash is reported as the wrapper's buying-power figure.
    /// </summary>
    public Task<decimal> GetCashAsync(CancellationToken ct = default) => _api.GetBuyingPowerAsync(ct);
    /// <summary>
    /// The price comes from the wrapper's bid/ask mid call.
    /// </summary>
    public Task<decimal> GetPriceAsync(string baseAsset, string quoteAsset, CancellationToken ct = default) =>
        _api.GetBestBidAskMidAsync(baseAsset, quoteAsset, ct);
    public Task<decimal> GetHoldingsValueUsdAsync(string baseAsset, CancellationToken ct = default) =>
        _api.GetHoldingsValueUsdAsync(baseAsset, ct);
    public Task<decimal> GetHoldingsQtyAsync(string baseAsset, CancellationToken ct = default) =>
        _api.GetHoldingsQtyAsync(baseAsset, ct);
    /// <summary>
    /// The order is sized by dollar amount; side is a string passed through without checks.
    /// </summary>
    public Task PlaceMarketOrderAsync(string baseAsset, string quoteAsset, string side, decimal notionalUsd, CancellationToken ct = default) =>
        _api.PlaceMarketOrderAsync(baseAsset, quoteAsset, side, notionalUsd, ct);

    /// <summary>
    /// Unlike the notional overload, this sizes the order by asset quantity.
    /// </summary>
    public Task PlaceMarketOrderByAssetQuantityAsync(string baseAsset, string quoteAsset, string side, decimal quantity, CancellationToken ct = default) =>
        _api.PlaceMarketOrderByAssetQuantityAsync(baseAsset, quoteAsset, side, quantity, ct);

    public Task PlaceLimitOrderAsync(string baseAsset, string quoteAsset, string side, decimal quantity, decimal limitPrice, string timeInForce, CancellationToken ct = default) =>
        _api.PlaceLimitOrderAsync(baseAsset, quoteAsset, side, quantity, limitPrice, timeInForce, ct);

    public Task PlaceStopLossOrderAsync(string baseAsset, string quoteAsset, string side, decimal quantity, decimal stopPrice, string timeInForce, CancellationToken ct = default) =>
        _api.PlaceStopLossOrderAsync(baseAsset, quoteAsset, side, quantity, stopPrice, timeInForce, ct);

    public Task PlaceStopLimitOrderAsync(string baseAsset, string quoteAsset, string side, decimal quantity, decimal stopPrice, decimal limitPrice, string timeInForce, CancellationToken ct = default) =>
        _api.PlaceStopLimitOrderAsync(baseAsset, quoteAsset, side, quantity, stopPrice, limitPrice, timeInForce, ct);

    /// <summary>
    /// Returns the wrapper's list as is.
    /// </summary>
    public Task<IReadOnlyList<BrokerOrder>> GetOpenLimitOrdersAsync(CancellationToken ct = default) =>
        _api.GetOpenLimitOrdersAsync(ct);

    public Task CancelOrderAsync(string orderId, CancellationToken ct = default) =>
        _api.CancelOrderAsync(orderId, ct);
}
