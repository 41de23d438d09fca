using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace Elvivia.CloudLicense
{
    public sealed class HttpsLicenseTransport : ILicenseTransport, IDisposable
    {
        private readonly HttpClient http;
        private readonly Uri origin;
        private readonly TimeSpan timeout;

        public HttpsLicenseTransport(CloudLicenseOptions options)
            : this(options, new HttpClientHandler { AllowAutoRedirect = false, AutomaticDecompression = DecompressionMethods.GZip }, TimeSpan.FromSeconds(20))
        { }

        internal HttpsLicenseTransport(CloudLicenseOptions options, HttpMessageHandler handler, TimeSpan totalTimeout)
        {
            options.Validate();
            origin = options.ServiceOrigin;
            timeout = totalTimeout;
            // HttpClient's own timeout is disabled. The linked token below enforces one total
            // deadline that covers both the headers and the body read.
            http = new HttpClient(handler) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("ELVIVIA-License/1.0");
        }

        public async Task<LicenseResponse> SendAsync(string operation, Dictionary<string, object> body, CancellationToken cancellation)
        {
            // Only these three operation names are accepted, which limits the URLs to three fixed
            // paths under the origin.
            if (operation != "activate" && operation != "refresh" && operation != "release") throw new ArgumentOutOfRangeException("operation");
            using (CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
            {
                linked.CancelAfter(timeout);
                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, new Uri(origin, "api/v1/" + operation)))
                {
                    request.Content = new StringContent(Codec.Json(body), Encoding.UTF8, "application/json");
                    using (HttpResponseMessage response = await http.SendAsync(
                        request, HttpCompletionOption.ResponseHeadersRead, linked.Token).ConfigureAwait(false))
                    {
                        // The declared Content-Length is checked first for a quick rejection. The
                        // loop below enforces the same 32 KB cap in case the header is absent or
                        // false.
                        if (response.Content.Headers.ContentLength > 32768) throw new LicenseValidationException("INVALID_RESPONSE", "授權服務回應無法驗證。");
                        using (Stream input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (MemoryStream memory = new MemoryStream())
                        {
                            byte[] buffer = new byte[4096];
                            int read;
                            while ((read = await input.ReadAsync(buffer, 0, buffer.Length, linked.Token).ConfigureAwait(false)) > 0)
                            {
                                if (memory.Length + read > 32768) throw new LicenseValidationException("INVALID_RESPONSE", "授權服務回應無法驗證。");
                                memory.Write(buffer, 0, read);
                            }
                            int status = (int)response.StatusCode;
                            Dictionary<string, object> value;
                            // The body is read before the status is inspected, so error responses
                            // are parsed and size-limited in the same way.
                            try { value = Codec.ReadObject(new UTF8Encoding(false, true).GetString(memory.ToArray())); }
                            catch (Exception ex) when (ex is ArgumentException || ex is FormatException)
                            {
                                // An unparseable body with a 5xx or 429 status is treated as a
                                // retryable outage rather than a bad response.
                                if (status >= 500 || status == 429)
                                    return new LicenseResponse { HttpStatus = status, ErrorCode = "SERVICE_UNAVAILABLE" };
                                throw new LicenseValidationException("INVALID_RESPONSE", "授權服務回應無法驗證。");
                            }
                            // Success requires both a 2xx status and a literal JSON true in "ok".
                            // Anything else is returned as an error carrying the server's "code".
                            if (!value.TryGetValue("ok", out object okValue) ||
                                !(okValue is bool) || !(bool)okValue ||
                                status < 200 || status >= 300)
                                return new LicenseResponse { HttpStatus = status, ErrorCode = Codec.OptionalString(value, "code") };
                            if (operation == "release")
                                return new LicenseResponse { Ok = true, HttpStatus = status, ServerTime = Codec.String(value, "serverTime") };
                            return new LicenseResponse
                            {
                                Ok = true,
                                HttpStatus = status,
                                LicenseToken = Codec.String(value, "licenseToken"),
                                SessionToken = Codec.String(value, "sessionToken"),
                                ServerTime = Codec.String(value, "serverTime"),
                                RenewAfterSeconds = checked((int)Codec.Integer(value, "renewAfterSeconds"))
                            };
                        }
                    }
                }
            }
        }

        public void Dispose() { http.Dispose(); }
    }

    public sealed class VerifiedLease
    {
        public string LicenseId { get; internal set; } = "";
        public string SessionId { get; internal set; } = "";
        public string Plan { get; internal set; } = "";
        public long Revision { get; internal set; }
        public DateTimeOffset? LicenseExpiresAt { get; internal set; }
        /// <summary>
        /// Deadline and RenewAt are on the monotonic clock's scale, in seconds, and are not
        /// wall-clock times.
        /// </summary>
        internal double Deadline;
        internal double RenewAt;
    }

    public sealed class LeaseVerifier
    {
        private readonly CloudLicenseOptions options;
        public LeaseVerifier(CloudLicenseOptions configuration)
        {
            // A snapshot is taken and validated, so later edits to the caller's options cannot
            // change the key or issuer used here.
            options = configuration.Snapshot();
            options.Validate();
        }

        public VerifiedLease Verify(LicenseResponse response, string deviceId, string nonce,
            double requestStarted, double receivedAt, VerifiedLease prior = null)
        {
            try
            {
                if (response.LicenseToken.Length > 16384 || !Codec.IsSession(response.SessionToken) ||
                    !Codec.IsDeviceId(deviceId) || !Codec.IsDeviceId(nonce)) throw new FormatException();
                string[] parts = response.LicenseToken.Split('.');
                if (parts.Length != 3) throw new FormatException();
                Dictionary<string, object> header = Codec.ReadObject(new UTF8Encoding(false, true).GetString(Codec.Base64UrlDecode(parts[0])));
                // The algorithm and key id are pinned, and header fields that could point to other
                // keys or add critical extensions are rejected outright.
                if (Codec.String(header, "alg") != "RS256" || Codec.String(header, "kid") != options.KeyId ||
                    (header.ContainsKey("typ") && Codec.String(header, "typ") != "JWT") ||
                    header.ContainsKey("crit") || header.ContainsKey("jku") || header.ContainsKey("jwk"))
                    throw new FormatException();
                using (RSA rsa = RSA.Create())
                {
                    rsa.ImportParameters(new RSAParameters { Modulus = Codec.Base64UrlDecode(options.PublicModulus), Exponent = Codec.Base64UrlDecode(options.PublicExponent) });
                    byte[] signing = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
                    if (!rsa.VerifyData(signing, Codec.Base64UrlDecode(parts[2]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                        throw new FormatException();
                    Dictionary<string, object> claims = Codec.ReadObject(new UTF8Encoding(false, true).GetString(Codec.Base64UrlDecode(parts[1])));
                    // The device_id and nonce must match what this request sent, so a lease issued
                    // for another device or an earlier request is refused.
                    if (Codec.String(claims, "iss") != options.Issuer || Codec.String(claims, "aud") != options.Audience ||
                        Codec.String(claims, "device_id") != deviceId || Codec.String(claims, "nonce") != nonce)
                        throw new FormatException();
                    long issued = Codec.Integer(claims, "iat"), notBefore = Codec.Integer(claims, "nbf");
                    long expires = Codec.Integer(claims, "exp"), revision = Codec.Integer(claims, "rev");
                    DateTimeOffset parsed;
                    if (!DateTimeOffset.TryParse(response.ServerTime, System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out parsed))
                        throw new FormatException();
                    long now = parsed.ToUnixTimeSeconds();
                    // iat must equal the server time to the second. nbf may be up to 30 seconds
                    // earlier, and a lease lives at most 900 seconds. Example: iat=1000, exp=1900
                    // passes; exp=1901 fails.
                    if (now != issued || notBefore > issued || notBefore < issued - 30 || expires <= now || expires > issued + 900 || revision < 0) throw new FormatException();
                    double transit = receivedAt - requestStarted;
                    // The round trip must take between 0 and 30 seconds, and the lease must
                    // outlast it. A negative, NaN or infinite value is rejected.
                    if (transit < 0 || transit > 30 || double.IsNaN(transit) || double.IsInfinity(transit) || expires - now <= transit)
                        throw new FormatException();
                    string license = Codec.String(claims, "sub"), session = Codec.String(claims, "session_id"), plan = Codec.String(claims, "plan");
                    if (!System.Text.RegularExpressions.Regex.IsMatch(license, "\\A[A-Za-z0-9_-]{1,128}\\z") ||
                        !System.Text.RegularExpressions.Regex.IsMatch(session, "\\A[a-f0-9]{32}\\z") ||
                        !response.SessionToken.StartsWith(session + ".", StringComparison.Ordinal) ||
                        (plan != "trial" && plan != "week" && plan != "month" && plan != "quarter" && plan != "lifetime"))
                        throw new FormatException();
                    // On renewal, the license and session must stay the same and the revision must
                    // not go down, so an older lease cannot replace a newer one.
                    if (prior != null && (license != prior.LicenseId || session != prior.SessionId || revision < prior.Revision))
                        throw new FormatException();
                    if (!claims.TryGetValue("license_expires_at", out object licenseExpiresRaw)) throw new FormatException();
                    DateTimeOffset? licenseExpiresAt = null;
                    // The claim must be present. Null is allowed only for the lifetime plan, and a
                    // trial may end no more than one day after issue.
                    if (licenseExpiresRaw == null)
                    {
                        if (plan != "lifetime") throw new FormatException();
                    }
                    else
                    {
                        long absolute = Codec.Integer(claims, "license_expires_at");
                        if (absolute < expires || (plan == "trial" && absolute > issued + 86400)) throw new FormatException();
                        licenseExpiresAt = DateTimeOffset.FromUnixTimeSeconds(absolute);
                    }
                    // The server's renewal hint must be between 30 and 300 seconds.
                    if (response.RenewAfterSeconds < 30 || response.RenewAfterSeconds > 300) throw new FormatException();
                    return new VerifiedLease
                    {
                        LicenseId = license,
                        SessionId = session,
                        Plan = plan,
                        Revision = revision,
                        LicenseExpiresAt = licenseExpiresAt,
                        Deadline = requestStarted + expires - now,
                        RenewAt = receivedAt + Math.Min(response.RenewAfterSeconds, Math.Max(1, expires - now - transit - 1))
                    };
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is CryptographicException ||
                ex is ArgumentException || ex is OverflowException)
            {
                // Every verification failure, including key, format and overflow errors, becomes
                // this single error code.
                throw new LicenseValidationException("INVALID_LICENSE_SIGNATURE", "雲端授權回應無法驗證，輔助功能已停止。");
            }
        }
    }
}
