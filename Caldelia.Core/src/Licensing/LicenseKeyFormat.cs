/*
 * Builds and reads license keys made of three dot-separated parts: a prefix, base64url-encoded
 * JSON of a LicensePayload, and a base64url signature. Create serializes the payload compactly and
 * joins the parts. TryParse splits and decodes a key, then checks the product and machine binding,
 * but it does not verify the signature. GetPayloadBytes returns the decoded middle part, so a
 * caller can check the signature against those exact bytes.
 */
using System;
using System.Text;
using System.Text.Json;

namespace Caldelia.Core.Licensing;

/// <summary>
/// License key format: CALDELIA1.{payloadBase64}.{signatureBase64}
/// The payload is JSON and the signature is over the raw payload bytes.
/// </summary>
public static class LicenseKeyFormat
{
    public const string Prefix = "CALDELIA1";

    public static string Create(LicensePayload payload, byte[] signature)
    {
        string payloadJson = JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = false });
        string p = Base64Url.Encode(Encoding.UTF8.GetBytes(payloadJson));
        string s = Base64Url.Encode(signature);
        return $"{Prefix}.{p}.{s}";
    }

    public static bool TryParse(string licenseKey, out LicensePayload payload, out byte[] signature, out string error)
    {
        // The out values are set to non-null defaults first, so every false return still leaves
        // usable empty values.
        payload = new LicensePayload();
        signature = Array.Empty<byte>();
        error = "";

        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            error = "Empty license key.";
            return false;
        }

        // Empty segments are dropped, so a key with doubled dots still splits into three parts.
        string[] parts = licenseKey.Trim().Split('.', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 3 || !string.Equals(parts[0], Prefix, StringComparison.Ordinal))
        {
            error = "Invalid license key format.";
            return false;
        }

        try
        {
            string json = Encoding.UTF8.GetString(Base64Url.Decode(parts[1]));
            // A literal JSON null deserializes to null and is replaced by a default payload.
            payload = JsonSerializer.Deserialize<LicensePayload>(json) ?? new LicensePayload();
            signature = Base64Url.Decode(parts[2]);

            if (!string.Equals(payload.Product, "CALDELIA", StringComparison.Ordinal))
            {
                error = "License key is for a different product.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(payload.MachineIdHash))
            {
                error = "License key missing machine binding.";
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            // Base64 and JSON decoding failures end here, with the exception message appended.
            error = "Failed to parse license key: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Unlike TryParse, this throws instead of returning false, and it does not check the prefix.
    /// </summary>
    public static byte[] GetPayloadBytes(string licenseKey)
    {
        // We return the exact payload bytes used when creating the key.
        string[] parts = licenseKey.Trim().Split('.', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 3) throw new FormatException("Invalid license key format.");
        return Base64Url.Decode(parts[1]);
    }
}
