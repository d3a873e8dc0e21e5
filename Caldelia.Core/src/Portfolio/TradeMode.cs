/*
 * Separates paper trades from live ones; Paper is the zero default.
 */
namespace Caldelia.Core.Portfolio
{
    public enum TradeMode
    {
        Paper = 0,
        Live = 1
    }
}
