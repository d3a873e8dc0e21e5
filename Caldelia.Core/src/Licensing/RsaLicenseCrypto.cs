/*
 * Signs and verifies payload bytes with RSA, SHA-256 and PKCS#1 v1.5 padding, and builds RSA keys
 * from PEM text.
 */
using System.Security.Cryptography;

namespace Caldelia.Core.Licensing;

/// <summary>RSA key loading and signing for self-serve license issuance.</summary>
public static class RsaLicenseCrypto
{
    public static byte[] SignPayloadBytes(byte[] payloadBytes, RSA privateKey)
        => privateKey.SignData(payloadBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

    public static bool VerifyPayloadBytes(byte[] payloadBytes, byte[] signature, RSA publicKey)
        => publicKey.VerifyData(payloadBytes, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

    public static RSA LoadPublicKeyFromPem(string pem)
    {
        RSA key = RSA.Create();
        // ImportFromPem accepts whichever RSA PEM label it finds. Both loaders therefore behave
        // the same, and a private-key PEM passed here keeps its private part.
        key.ImportFromPem(pem);
        return key;
    }

    public static RSA LoadPrivateKeyFromPem(string pem)
    {
        RSA key = RSA.Create();
        key.ImportFromPem(pem);
        return key;
    }
}
