/*
 * Exercises license keys end to end: a payload is signed with an RSA key, packed by
 * LicenseKeyFormat into a CALDELIA1-prefixed string, parsed back and verified against the public
 * key. Issue builds each key twice because the bytes to sign come from LicenseKeyFormat itself, so
 * a placeholder signature is used to get them first. The other tests cover the errors TryParse
 * reports and the day count and expiry of LicenseStatus.
 */
using System.Security.Cryptography;
using System.Text;
using Caldelia.Core.Licensing;

namespace Caldelia.Core.Tests;

public sealed class LicensingTests
{
    private static LicensePayload Payload() => new()
    {
        MachineIdHash = MachineIdProvider.GetMachineIdHash(),
        IssuedUtc = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc),
        ExpiresUtc = new DateTime(2027, 1, 1, 0, 0, 0, DateTimeKind.Utc),
        Plan = "pro"
    };

    private static string Issue(LicensePayload payload, RSA key)
    {
        // The one-byte signature is only a placeholder so GetPayloadBytes can extract the bytes to
        // sign; the second Create puts the real signature over those bytes in its place.
        var unsigned = LicenseKeyFormat.Create(payload, new byte[] { 0 });
        return LicenseKeyFormat.Create(payload, RsaLicenseCrypto.SignPayloadBytes(LicenseKeyFormat.GetPayloadBytes(unsigned), key));
    }

    [Fact]
    public void IssuedKeyParsesAndVerifiesWithTheStoredKeyPair()
    {
        var appName = "caldelia-test-" + Guid.NewGuid().ToString("N");
        var store = new LocalRsaKeyStore(appName);
        var (priv, pub) = store.GetOrCreate();
        // A second GetOrCreate on the same store must give a public key that also verifies the
        // signature, which holds only if the stored pair is reused.
        var (_, pubAgain) = store.GetOrCreate();
        // The key folder under the user profile is removed at once; the keys already loaded stay
        // in memory for the rest of the test.
        Directory.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".dalvemex", appName), true);
        var key = Issue(Payload(), priv);

        Assert.StartsWith("CALDELIA1.", key);
        Assert.True(LicenseKeyFormat.TryParse(key, out var payload, out var signature, out var error), error);
        Assert.Equal(Payload(), payload);
        Assert.Equal(43, payload.MachineIdHash.Length);
        Assert.True(RsaLicenseCrypto.VerifyPayloadBytes(LicenseKeyFormat.GetPayloadBytes(key), signature, pub));
        Assert.True(RsaLicenseCrypto.VerifyPayloadBytes(LicenseKeyFormat.GetPayloadBytes(key), signature, pubAgain));
        Assert.True(RsaLicenseCrypto.VerifyPayloadBytes(
            LicenseKeyFormat.GetPayloadBytes(key),
            signature,
            RsaLicenseCrypto.LoadPublicKeyFromPem(pub.ExportSubjectPublicKeyInfoPem())));
        var fromPem = RsaLicenseCrypto.LoadPrivateKeyFromPem(priv.ExportRSAPrivateKeyPem());
        // Equal keys show that the PEM round trip keeps the private key and that signing the same
        // payload twice gives the same bytes.
        Assert.Equal(key, Issue(Payload(), fromPem));
    }

    [Fact]
    public void TamperedOrForeignKeysFail()
    {
        using var vendor = RSA.Create(2048);
        using var other = RSA.Create(2048);
        var key = Issue(Payload(), vendor);
        var parts = key.Split('.');
        // Decodes the middle segment, swaps the plan text and re-encodes it while keeping the old
        // signature, so the format stays valid but the signed bytes change.
        var tampered = $"{parts[0]}.{Base64Url.Encode(Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(Base64Url.Decode(parts[1])).Replace("pro", "max")))}.{parts[2]}";

        Assert.True(LicenseKeyFormat.TryParse(tampered, out _, out var signature, out _));
        Assert.False(RsaLicenseCrypto.VerifyPayloadBytes(LicenseKeyFormat.GetPayloadBytes(tampered), signature, vendor));
        Assert.False(RsaLicenseCrypto.VerifyPayloadBytes(LicenseKeyFormat.GetPayloadBytes(key), signature, other));

        Assert.False(LicenseKeyFormat.TryParse(Issue(Payload() with { Product = "OTHER" }, vendor), out _, out _, out var error));
        Assert.Equal("License key is for a different product.", error);
        Assert.False(LicenseKeyFormat.TryParse(Issue(Payload() with { MachineIdHash = "" }, vendor), out _, out _, out error));
        Assert.Equal("License key missing machine binding.", error);
        Assert.False(LicenseKeyFormat.TryParse("OTHER1." + parts[1] + "." + parts[2], out _, out _, out error));
        Assert.Equal("Invalid license key format.", error);
        Assert.False(LicenseKeyFormat.TryParse("CALDELIA1.%%%.abc", out _, out _, out error));
        Assert.StartsWith("Failed to parse license key:", error);
    }

    [Fact]
    public void StatusCountsDaysRemainingAndExpiry()
    {
        LicenseStatus Status(TimeSpan fromNow) =>
            new(LicenseMode.Licensed, true, false, DateTime.UtcNow, DateTime.UtcNow + fromNow, "hash", "pro", "");

        // 1.2 days left counts as 2, so DaysRemaining rounds up; half a day past expiry gives 0
        // rather than a negative count.
        Assert.Equal((2, false), (Status(TimeSpan.FromDays(1.2)).DaysRemaining, Status(TimeSpan.FromDays(1.2)).IsExpired));
        Assert.Equal((0, true), (Status(TimeSpan.FromDays(-0.5)).DaysRemaining, Status(TimeSpan.FromDays(-0.5)).IsExpired));
        Assert.Equal(MachineIdProvider.GetMachineIdHash(), MachineIdProvider.GetMachineIdHash());
    }
}
