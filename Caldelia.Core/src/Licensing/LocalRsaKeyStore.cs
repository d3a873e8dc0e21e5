/*
 * Keeps one RSA private key in a per-application file: GetOrCreate generates a 2048-bit key on its
 * first call and reloads it after that. Key bytes go through Protect on write and Unprotect on
 * read, which use machine-scoped DPAPI on Windows and leave the bytes unchanged elsewhere. Each
 * call returns new RSA objects: the full private key, plus a second object holding only its public
 * half.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Caldelia.Core.Licensing;

/// <summary>Stores local RSA keypair for signing (self-serve). Backed by DPAPI on Windows.</summary>
public sealed class LocalRsaKeyStore
{
    private readonly string _path;

    public LocalRsaKeyStore(string appName = "CALDELIA")
    {
        // Windows uses the application data folder shared by all users. Other platforms use a
        // hidden folder in the user's home directory, with the app name lowercased.
        string baseDir = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Dalvemex", appName)
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".dalvemex", appName.ToLowerInvariant());
        Directory.CreateDirectory(baseDir);
        _path = Path.Combine(baseDir, "trial_rsa_keypair.bin");
    }

    public (RSA priv, RSA pub) GetOrCreate()
    {
        if (File.Exists(_path))
        {
            byte[] blob = File.ReadAllBytes(_path);
            byte[] raw = Unprotect(blob);
            RSA priv = RSA.Create();
            priv.ImportRSAPrivateKey(raw, out _);
            RSA pub = RSA.Create();
            // Copies the public key through a SubjectPublicKeyInfo export, so the second object
            // cannot sign.
            pub.ImportSubjectPublicKeyInfo(priv.ExportSubjectPublicKeyInfo(), out _);
            return (priv, pub);
        }

        RSA key = RSA.Create(2048);
        byte[] privBytes = key.ExportRSAPrivateKey();
        File.WriteAllBytes(_path, Protect(privBytes));
        RSA pubOnly = RSA.Create();
        pubOnly.ImportSubjectPublicKeyInfo(key.ExportSubjectPublicKeyInfo(), out _);
        return (key, pubOnly);
    }

    private static byte[] Protect(byte[] bytes)
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return bytes;
        try
        {
            return ProtectedData.Protect(bytes, null, DataProtectionScope.LocalMachine);
        }
        catch (PlatformNotSupportedException)
        {
            return bytes;
        }
    }

    private static byte[] Unprotect(byte[] blob)
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return blob;
        try
        {
            return ProtectedData.Unprotect(blob, null, DataProtectionScope.LocalMachine);
        }
        catch (PlatformNotSupportedException)
        {
            return blob;
        }
    }
}
