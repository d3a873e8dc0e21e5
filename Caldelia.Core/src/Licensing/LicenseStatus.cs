/*
 * Immutable license snapshot; expiry helpers read the current UTC clock.
 */
namespace Caldelia.Core.Licensing;

public sealed record LicenseStatus
(
    LicenseMode Mode,
    bool IsActive,
    bool IsTrial,
    DateTime IssuedUtc,
    DateTime ExpiresUtc,
    string MachineIdHash,
    string Plan,
    string Message
)
{
    /// <summary>
    /// Rounds up: 1.2 days left reports 2.
    /// </summary>
    public int DaysRemaining => (int)Math.Ceiling((ExpiresUtc - DateTime.UtcNow).TotalDays);
    public bool IsExpired => DateTime.UtcNow > ExpiresUtc;
}
