namespace Caldelia.Core.Licensing;

/// <summary>
/// Unset properties keep these defaults: product CALDELIA, key id vendor, version 1.
/// </summary>
public sealed record LicensePayload
{
    public string Product { get; init; } = "CALDELIA";
    public string Kid { get; init; } = "vendor";
    public bool IsTrial { get; init; }
    public string MachineIdHash { get; init; } = "";
    public DateTime IssuedUtc { get; init; }
    public DateTime ExpiresUtc { get; init; }
    public string Plan { get; init; } = "";
    public int Version { get; init; } = 1;
}
