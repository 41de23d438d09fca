/*
 * Helpers for the license protocol: random tokens, base64url encoding and decoding, format checks
 * for device ids and session tokens, and size-limited JSON parsing. The typed field readers throw
 * FormatException on missing or wrong-typed fields, and RequestAsync handles that exception as a
 * denial.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Elvivia.CloudLicense
{
    internal static class Codec
    {
        internal static string RandomToken()
        {
            // 32 bytes encode to 44 base64 characters with one '='; trimmed, that is 43
            // characters, the length of the session token's second part.
            byte[] bytes = new byte[32];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            return Base64Url(bytes);
        }
        internal static string Base64Url(byte[] value)
        {
            return Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
        internal static byte[] Base64UrlDecode(string text)
        {
            // A length with remainder 1 mod 4 can never be valid base64. Others are padded, e.g.
            // length 43 gets (4-3)%4 = 1 '='.
            if (string.IsNullOrEmpty(text) || !Regex.IsMatch(text, "\\A[A-Za-z0-9_-]+\\z") || text.Length % 4 == 1)
                throw new FormatException();
            return Convert.FromBase64String(text.Replace('-', '+').Replace('_', '/') + new string('=', (4 - text.Length % 4) % 4));
        }
        /// <summary>
        /// 16 to 128 characters from the base64url alphabet.
        /// </summary>
        internal static bool IsDeviceId(string text) { return Regex.IsMatch(text ?? "", "\\A[A-Za-z0-9_-]{16,128}\\z"); }
        /// <summary>
        /// 32 lowercase hex digits, a dot, then 43 base64url characters.
        /// </summary>
        internal static bool IsSession(string text) { return Regex.IsMatch(text ?? "", "\\A[a-f0-9]{32}\\.[A-Za-z0-9_-]{43}\\z"); }
        internal static JavaScriptSerializer Serializer()
        {
            // Limits input to 32 KB and nesting to 12 levels.
            return new JavaScriptSerializer { MaxJsonLength = 32 * 1024, RecursionLimit = 12 };
        }
        internal static string Json(object value) { return Serializer().Serialize(value); }
        internal static Dictionary<string, object> ReadObject(string text)
        {
            // JSON that is not an object, such as an array or a string, throws FormatException.
            return Serializer().DeserializeObject(text) as Dictionary<string, object> ?? throw new FormatException();
        }
        internal static string String(Dictionary<string, object> obj, string name)
        {
            object v; string s; if (obj.TryGetValue(name, out v) && (s = v as string) != null) return s;
            throw new FormatException();
        }
        internal static string OptionalString(Dictionary<string, object> obj, string name)
        {
            object v; string s; return obj.TryGetValue(name, out v) && (s = v as string) != null ? s : "";
        }
        internal static long Integer(Dictionary<string, object> obj, string name)
        {
            object v; if (!obj.TryGetValue(name, out v)) throw new FormatException();
            // Only boxed int or long values are accepted; any other number type or a string fails.
            if (v is int) return (int)v; if (v is long) return (long)v; throw new FormatException();
        }
    }
}
