namespace Caldelia.Core.AI;

/// <summary>The model's up, down and sideways probabilities, normalised to sum to 1.</summary>
public sealed class Probabilities
{
    public decimal Up { get; set; }
    public decimal Down { get; set; }
    public decimal Sideways { get; set; }
}
