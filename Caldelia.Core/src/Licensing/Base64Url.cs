/*
 * Converts bytes to and from unpadded URL-safe base64 text.
 */
namespace Caldelia.Core.Licensing;

/// <summary>URL-safe base64 helper (no padding, '-' and '_' instead of '+' and '/').</summary>
public static class Base64Url
{
    public static string Encode(byte[] data)
    {
        string s = Convert.ToBase64String(data);
        return s.TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    public static byte[] Decode(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // Restores the padding that Encode removed. A remainder of 1 never comes from Encode and
        // reaches FromBase64String unpadded.
        switch (s.Length % 4)
        {
            case 2: s += "=="; break;
            case 3: s += "="; break;
        }
        return Convert.FromBase64String(s);
    }
}
