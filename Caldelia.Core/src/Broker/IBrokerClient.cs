/*
 * Defines the broker operations the bot relies on: reading cash, prices and holdings, placing
 * market, limit, stop-loss and stop-limit orders, and listing or cancelling open limit orders.
 * Each method is asynchronous and can be cancelled.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Caldelia.Core.Broker
{
    public interface IBrokerClient
    {
        Task<decimal> GetCashAsync(CancellationToken ct = default);
        Task<decimal> GetPriceAsync(string baseAsset, string quoteAsset, CancellationToken ct = default);
        Task<decimal> GetHoldingsValueUsdAsync(string baseAsset, CancellationToken ct = default);
        Task<decimal> GetHoldingsQtyAsync(string baseAsset, CancellationToken ct = default);

        /// <summary>
        /// Sized by a quote-side notional amount, unlike PlaceMarketOrderByAssetQuantityAsync,
        /// which takes a base-asset quantity.
        /// </summary>
        Task PlaceMarketOrderAsync(string baseAsset, string quoteAsset, string side, decimal notionalUsd, CancellationToken ct = default);

        /// <summary>Market order with explicit base-asset quantity (e.g. BNB, BTC) instead of quote notional.</summary>
        Task PlaceMarketOrderByAssetQuantityAsync(string baseAsset, string quoteAsset, string side, decimal quantity, CancellationToken ct = default);

        /// <summary>
        /// Side and time-in-force are passed as plain strings; this interface does not define which
        /// values are accepted.
        /// </summary>
        Task PlaceLimitOrderAsync(string baseAsset, string quoteAsset, string side, decimal quantity, decimal limitPrice, string timeInForce, CancellationToken ct = default);
        Task PlaceStopLossOrderAsync(string baseAsset, string quoteAsset, string side, decimal quantity, decimal stopPrice, string timeInForce, CancellationToken ct = default);
        Task PlaceStopLimitOrderAsync(string baseAsset, string quoteAsset, string side, decimal quantity, decimal stopPrice, decimal limitPrice, string timeInForce, CancellationToken ct = default);

        /// <summary>
        /// The orders listed here are the ones CancelOrderAsync can remove by id.
        /// </summary>
        Task<IReadOnlyList<BrokerOrder>> GetOpenLimitOrdersAsync(CancellationToken ct = default);
        Task CancelOrderAsync(string orderId, CancellationToken ct = default);
    }
}
