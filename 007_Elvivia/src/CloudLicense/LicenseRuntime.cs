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
    public sealed class StopwatchClock : IMonotonicClock
    {
        /// <summary>
        /// Seconds come from a monotonic stopwatch started with this instance, so lease timing
        /// ignores wall-clock changes.
        /// </summary>
        private readonly Stopwatch watch = Stopwatch.StartNew();
        public double Seconds { get { return watch.Elapsed.TotalSeconds; } }
    }

    public sealed class SavedIdentity
    {
        public bool RequiresReactivation { get; set; }
        public string DeviceId { get; set; } = "";
        public string SessionToken { get; set; } = "";
    }

    public sealed class WindowsHardwareIdentityProvider : IDeviceIdentityProvider
    {
        /// <summary>
        /// The hardware read runs at most once per provider. ExecutionAndPublication also caches a
        /// thrown exception, so one failed read makes every later call fail the same way.
        /// </summary>
        private readonly Lazy<string> value = new Lazy<string>(
            () => ReadBounded(ReadHardware, TimeSpan.FromSeconds(4)),
            LazyThreadSafetyMode.ExecutionAndPublication);

        public string GetDeviceId()
        {
            return value.Value;
        }

        internal static string ReadBounded(Func<string> read, TimeSpan deadline)
        {
            // The read runs on a pool thread so a stalled WMI query cannot block the caller past
            // the deadline. On a timeout the task keeps running in the background.
            Task<string> task = Task.Run(read);
            try
            {
                if (!task.Wait(deadline)) throw Unavailable();
                return task.GetAwaiter().GetResult();
            }
            catch
            {
                // Every failure, including a timeout, surfaces as the same HWID_UNAVAILABLE error.
                throw Unavailable();
            }
        }

        private static string ReadHardware()
        {
            string smbios = "";
            // The WMI timeout of 2 seconds stays inside the 4-second overall deadline that
            // ReadBounded applies.
            EnumerationOptions options = new EnumerationOptions
            {
                ReturnImmediately = true,
                Rewindable = false,
                Timeout = TimeSpan.FromSeconds(2)
            };
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                new ManagementScope(@"\\.\root\CIMV2"),
                new ObjectQuery("SELECT UUID FROM Win32_ComputerSystemProduct"), options))
            using (ManagementObjectCollection values = searcher.Get())
                foreach (ManagementObject value in values)
                    using (value)
                    {
                        string candidate = NormalizeGuid(value["UUID"] as string);
                        // Several product rows reporting different UUIDs make the identity
                        // ambiguous, so the read fails rather than picking one.
                        if (smbios != "" && smbios != candidate) throw Unavailable();
                        smbios = candidate;
                    }
            // The 64-bit registry view is opened explicitly so a 32-bit process reads the same
            // MachineGuid as a 64-bit one.
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", false))
                return Compute(smbios, key?.GetValue("MachineGuid") as string);
        }

        internal static string Compute(string hardwareUuid, string machineGuid)
        {
            // Both inputs are normalized again here, so differences in case, braces or whitespace
            // around the GUIDs give the same hash. The output is 64 lowercase hex characters.
            string canonical = "ELVIVIA-HWID-v1\nSMBIOS=" +
                NormalizeGuid(hardwareUuid) + "\nWINDOWS=" + NormalizeGuid(machineGuid);
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(canonical)))
                    .Replace("-", "").ToLowerInvariant();
        }

        private static string NormalizeGuid(string raw)
        {
            Guid guid;
            // The all-zero and all-F GUIDs are rejected as placeholder values that are not unique
            // per machine.
            if (!Guid.TryParse(raw?.Trim(), out guid) || guid == Guid.Empty ||
                guid == new Guid("ffffffff-ffff-ffff-ffff-ffffffffffff"))
                throw Unavailable();
            return guid.ToString("D").ToLowerInvariant();
        }

        private static LicenseValidationException Unavailable()
        {
            return new LicenseValidationException("HWID_UNAVAILABLE",
                "無法取得有效的硬體識別，授權未啟用。請確認 Windows WMI 服務正常後重新啟動程式。");
        }
    }

    public sealed class ProtectedLicenseStore : ILicenseStore
    {
        private static readonly byte[] Entropy =
            Encoding.UTF8.GetBytes("ELVIVIA.CloudLicense.Store.v1");
        private readonly string path;
        private readonly IDeviceIdentityProvider deviceIdentity;
        private string currentDevice;
        private readonly object gate = new object();

        public ProtectedLicenseStore(string filePath = null, IDeviceIdentityProvider identityProvider = null)
        {
            path = filePath ?? Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "ELVIVIA", "CloudLicense", "identity.bin");
            deviceIdentity = identityProvider ?? new WindowsHardwareIdentityProvider();
        }

        private string CurrentDevice()
        {
            // The validated device id is cached for the lifetime of this store.
            if (currentDevice != null) return currentDevice;
            string value = deviceIdentity.GetDeviceId();
            // Any provider must return exactly 64 lowercase hex characters, which is the format
            // Compute produces.
            if (!System.Text.RegularExpressions.Regex.IsMatch(value, "\\A[a-f0-9]{64}\\z"))
                throw new LicenseValidationException("HWID_UNAVAILABLE", "本機硬體識別無法驗證，授權未啟用。");
            return currentDevice = value;
        }

        public SavedIdentity Load()
        {
            lock (gate)
            {
                string device = CurrentDevice();
                if (!File.Exists(path))
                {
                    // On first run an identity with no session is written, so the file exists from
                    // then on.
                    SavedIdentity fresh = new SavedIdentity { DeviceId = device };
                    Save(fresh);
                    return fresh;
                }
                byte[] plain = null;
                try
                {
                    byte[] protectedBytes = File.ReadAllBytes(path);
                    // Files over 16 KB are rejected before decryption.
                    if (protectedBytes.Length > 16384) throw new InvalidDataException();
                    // DPAPI with CurrentUser scope plus fixed entropy means only the same Windows
                    // user can decrypt the file. A copy taken to another account fails with
                    // CryptographicException.
                    plain = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
                    // The strict UTF8Encoding throws on invalid bytes instead of silently
                    // substituting characters.
                    Dictionary<string, object> value = Codec.ReadObject(new UTF8Encoding(false, true).GetString(plain));
                    SavedIdentity identity = new SavedIdentity
                    {
                        DeviceId = Codec.String(value, "deviceId"),
                        SessionToken = Codec.String(value, "sessionToken")
                    };
                    if (!Codec.IsDeviceId(identity.DeviceId) ||
                        (identity.SessionToken != "" && !Codec.IsSession(identity.SessionToken)))
                        throw new InvalidDataException();
                    // A stored id that differs from this machine's id means the hardware changed.
                    // The old session token is dropped and reactivation is flagged.
                    if (!string.Equals(identity.DeviceId, device, StringComparison.Ordinal))
                    {
                        SavedIdentity changed = new SavedIdentity
                        {
                            DeviceId = device,
                            RequiresReactivation = true
                        };
                        Save(changed);
                        return changed;
                    }
                    return identity;
                }
                catch (Exception ex) when (ex is CryptographicException || ex is InvalidDataException ||
                    ex is FormatException || ex is ArgumentException)
                {
                    throw new LicenseValidationException("LOCAL_IDENTITY_INVALID",
                        "本機授權資料無法讀取，請聯絡管理員解除綁定後重新啟用。");
                }
                finally
                {
                    // The decrypted bytes are wiped whether parsing succeeds or fails.
                    if (plain != null) Array.Clear(plain, 0, plain.Length);
                }
            }
        }

        public void Save(SavedIdentity identity)
        {
            if (!Codec.IsDeviceId(identity.DeviceId) ||
                (identity.SessionToken != "" && !Codec.IsSession(identity.SessionToken)))
                throw new InvalidDataException("Invalid license identity.");
            lock (gate)
            {
                // Saving is refused for an identity bound to another device, so the file only ever
                // holds this machine's id.
                if (!string.Equals(identity.DeviceId, CurrentDevice(), StringComparison.Ordinal))
                    throw new LicenseValidationException("LOCAL_DEVICE_CHANGED",
                        "硬體識別與本機不符，請重新啟用。");
                string folder = Path.GetDirectoryName(Path.GetFullPath(path));
                Directory.CreateDirectory(folder);
                byte[] plain = Encoding.UTF8.GetBytes(Codec.Json(new Dictionary<string, object>
                {
                    ["deviceId"] = identity.DeviceId,
                    ["sessionToken"] = identity.SessionToken
                }));
                // Data is written to a uniquely named temporary file in the same folder and then
                // swapped in. A crash therefore leaves either the old file or the new one, never a
                // partial write.
                string temp = Path.Combine(folder, ".identity-" + Guid.NewGuid().ToString("N") + ".tmp");
                try
                {
                    File.WriteAllBytes(temp, ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser));
                    // File.Replace needs an existing target, so the first write uses File.Move
                    // instead.
                    if (File.Exists(path)) File.Replace(temp, path, null);
                    else File.Move(temp, path);
                }
                finally
                {
                    Array.Clear(plain, 0, plain.Length);
                    // If the write or rename failed, the encrypted temporary file is removed.
                    if (File.Exists(temp)) File.Delete(temp);
                }
            }
        }
    }

    public sealed class LicenseResponse
    {
        public bool Ok { get; set; }
        public string LicenseToken { get; set; } = "";
        public string SessionToken { get; set; } = "";
        public string ServerTime { get; set; } = "";
        public int RenewAfterSeconds { get; set; }
        public string ErrorCode { get; set; } = "";
        public int HttpStatus { get; set; }
    }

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
