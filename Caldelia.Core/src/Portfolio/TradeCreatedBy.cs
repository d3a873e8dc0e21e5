/*
 * Records what originated a trade: AI, manual, stop, take-profit or system close.
 */
namespace Caldelia.Core.Portfolio
{
    public enum TradeCreatedBy
    {
        AI = 0,
        Manual = 1,
        ProtectiveStop = 2,
        TakeProfit = 3,
        SystemClose = 4
    }
}
