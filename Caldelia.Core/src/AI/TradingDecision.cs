namespace Caldelia.Core.AI;

/// <summary>
/// The model's decision after parsing. Mutable, because the client and the engine adjust it in
/// place (clamping, downgrades to HOLD, appended reasons).
/// </summary>
public sealed class TradingDecision
{
    public string Action { get; set; } = "";
    public decimal SizePct { get; set; }
    public decimal? StopLossPct { get; set; }
    public decimal? TakeProfitPct { get; set; }
    public decimal? StopLoss { get; set; }
    public decimal? TakeProfit { get; set; }
    public Probabilities Probabilities { get; set; } = new();
    public decimal ExpectedReturnPct { get; set; }
    public string Reason { get; set; } = "";
}
