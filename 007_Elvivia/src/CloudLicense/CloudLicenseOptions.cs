/*
 * Holds the settings for the cloud license service and checks them before use. Validate rejects
 * anything but a bare HTTPS root origin, key ids outside 1–100 URL-safe characters, any issuer or
 * audience other than the defaults, and public keys that are too short or that RSA will not
 * import. Every failure is raised as a LicenseValidationException with code CONFIGURATION_MISSING.
 * Snapshot copies the settings into a separate instance, and LicenseSnapshot is a read-only record
 * of a license state.
 */
using System;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace Elvivia.CloudLicense
{
    public sealed class CloudLicenseOptions
    {
        public Uri ServiceOrigin { get; set; }
        public string KeyId { get; set; } = "";
        public string PublicModulus { get; set; } = "";
        public string PublicExponent { get; set; } = "";
        public string ProductVersion { get; set; } = "3.1";
        public string Issuer { get; set; } = "elvivia-license";
        public string Audience { get; set; } = "elvivia-desktop";

        public void Validate()
        {
            Uri origin = ServiceOrigin;
            if (origin == null || !origin.IsAbsoluteUri || origin.Scheme != Uri.UriSchemeHttps ||
                origin.UserInfo != "" || origin.Query != "" || origin.Fragment != "" || origin.AbsolutePath != "/")
                throw new LicenseValidationException("CONFIGURATION_MISSING", "尚未設定正式雲端授權服務。");
            // KeyId must be 1–100 characters of letters, digits, '_' or '-', anchored with \A and
            // \z so a trailing newline cannot slip through; Issuer and Audience pass only when
            // equal to their default values.
            if (!System.Text.RegularExpressions.Regex.IsMatch(KeyId, "\\A[A-Za-z0-9_-]{1,100}\\z") ||
                Issuer != "elvivia-license" || Audience != "elvivia-desktop")
                throw new LicenseValidationException("CONFIGURATION_MISSING", "授權服務驗證設定尚未完成。");
            try
            {
                byte[] modulus = Codec.Base64UrlDecode(PublicModulus);
                byte[] exponent = Codec.Base64UrlDecode(PublicExponent);
                // A modulus of 256 bytes is 2048 bits, the minimum accepted; the exponent must be
                // 1 to 8 bytes.
                if (modulus.Length < 256 || exponent.Length == 0 || exponent.Length > 8) throw new FormatException();
                // The import is only a trial that proves the key parameters are well formed; the
                // RSA object is disposed at once.
                using (RSA rsa = RSA.Create())
                    rsa.ImportParameters(new RSAParameters { Modulus = modulus, Exponent = exponent });
            }
            catch (Exception ex) when (ex is FormatException || ex is CryptographicException || ex is ArgumentException)
            {
                // Only format, cryptographic and argument errors are mapped here; any other
                // exception propagates unchanged.
                throw new LicenseValidationException("CONFIGURATION_MISSING", "尚未設定有效的授權公鑰。");
            }
        }

        internal CloudLicenseOptions Snapshot()
        {
            // Copies each property into a new object, so later assignments on this instance do not
            // change the snapshot.
            return new CloudLicenseOptions
            {
                ServiceOrigin = ServiceOrigin,
                KeyId = KeyId,
                PublicModulus = PublicModulus,
                PublicExponent = PublicExponent,
                ProductVersion = ProductVersion,
                Issuer = Issuer,
                Audience = Audience
            };
        }
    }

    /// <summary>
    /// Code carries a machine-readable error code separate from the user-facing message.
    /// </summary>
    public sealed class LicenseValidationException : Exception
    {
        public string Code { get; }
        public LicenseValidationException(string code, string message) : base(message)
        {
            Code = code;
        }
    }

    public sealed class LicenseSnapshot
    {
        public LicensePhase Phase { get; }
        public bool Allowed { get; }
        public string Message { get; }
        public string Plan { get; }
        public DateTimeOffset? LicenseExpiresAt { get; }
        public int LeaseSecondsRemaining { get; }
        internal LicenseSnapshot(LicensePhase phase, bool allowed, string message,
            string plan = "", DateTimeOffset? expires = null, int seconds = 0)
        { Phase = phase; Allowed = allowed; Message = message; Plan = plan; LicenseExpiresAt = expires; LeaseSecondsRemaining = seconds; }
    }
}
