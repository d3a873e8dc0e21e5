/*
 * Derives a machine identifier from the Windows MachineGuid registry value or a Linux machine-id
 * file, prefixed with its source, and otherwise from the host name and OS description.
 * GetMachineIdHash hashes that string with SHA-256 and base64url-encodes it, so the 32 hash bytes
 * become 43 characters.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Caldelia.Core.Licensing;

/// <summary>Provides a stable, privacy-safe machine fingerprint (hash).</summary>
public static class MachineIdProvider
{
    public static string GetMachineId()
    {
        // Any exception from the registry or file reads is swallowed, so the method falls through
        // to the fallback string.
        try
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                using RegistryKey? key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                string? mg = key?.GetValue("MachineGuid")?.ToString();
                if (!string.IsNullOrWhiteSpace(mg)) return "win:" + mg;
            }
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                string[] paths = { "/etc/machine-id", "/var/lib/dbus/machine-id" };
                // Tries the paths in order; the first one with non-blank content wins.
                foreach (string p in paths)
                    if (File.Exists(p))
                    {
                        string v = File.ReadAllText(p).Trim();
                        if (!string.IsNullOrWhiteSpace(v)) return "linux:" + v;
                    }
            }
        }
        catch { /* ignore */ }

        // fallback: host name + OS description
        return "fallback:" + Environment.MachineName + ":" + RuntimeInformation.OSDescription;
    }

    public static string GetMachineIdHash()
    {
        string raw = GetMachineId();
        using SHA256 sha = SHA256.Create();
        byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
        return Base64Url.Encode(h);
    }
}
