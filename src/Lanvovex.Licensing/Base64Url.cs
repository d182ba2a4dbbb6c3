/*
 * Converts between bytes and URL-safe base64 without padding, restoring '=' padding to a multiple
 * of four before decoding.
 */
using System;

namespace Lanvovex.Licensing;

public static class Base64Url
{
    public static byte[] Decode(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        s = s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');
        return Convert.FromBase64String(s);
    }

    public static string Encode(byte[] b) =>
        Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
