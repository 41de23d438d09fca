/*
 * Talks to a cloud license service and checks what it returns. HttpsLicenseTransport posts an
 * activate, refresh or release request, reads a response capped in size and time, and turns the
 * JSON into a LicenseResponse. LeaseVerifier then checks the RS256 license token against the
 * configured key, issuer and audience, the caller's device id and nonce, and strict timing rules.
 * It produces a VerifiedLease whose deadline and renew time are on the caller's local clock. The
 * caller must pass Verify the same device id and nonce it sent, the local times taken before
 * sending and after receiving, and, on refresh, the lease being replaced.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Elvivia.CloudLicense {
    public sealed class HttpsLicenseTransport : ILicenseTransport, IDisposable {
        private readonly HttpClient http;
        private readonly Uri origin;
        private readonly TimeSpan timeout;
        /// <summary>
        /// Redirects are turned off, gzip bodies are decompressed, and each call gets 20 seconds in
        /// total.
        /// </summary>
        public HttpsLicenseTransport(CloudLicenseOptions options) : this(options, new HttpClientHandler { AllowAutoRedirect = false, AutomaticDecompression = DecompressionMethods.GZip }, TimeSpan.FromSeconds(20)) { }
        internal HttpsLicenseTransport(CloudLicenseOptions options, HttpMessageHandler handler, TimeSpan totalTimeout) {
            options.Validate(); origin = options.ServiceOrigin; timeout = totalTimeout;
            // The client's own timeout is switched off because the linked token below limits the
            // whole call, including the body read.
            http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("ELVIVIA-License/1.0");
        }
        public async Task<LicenseResponse> SendAsync(string operation, Dictionary<string,object> body, CancellationToken cancellation) {
            // Any other operation name is rejected before a request is built.
            if(operation!="activate"&&operation!="refresh"&&operation!="release") throw new ArgumentOutOfRangeException("operation");
            using(var linked=CancellationTokenSource.CreateLinkedTokenSource(cancellation)) {
                // The timeout covers sending, headers and every chunk of the body, not just the
                // time to the first byte.
                linked.CancelAfter(timeout); CancellationToken token=linked.Token;
                using(var request=new HttpRequestMessage(HttpMethod.Post,new Uri(origin,"api/v1/"+operation))) {
                    request.Content=new StringContent(Codec.Json(body),Encoding.UTF8,"application/json");
                    using(var response=await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,token).ConfigureAwait(false)) {
                        // This rejects early when the declared length is too large; a response
                        // with no length header passes here and is limited by the read loop
                        // instead.
                        if((response.Content.Headers.ContentLength??0)>32768) throw new LicenseValidationException("INVALID_RESPONSE","授權服務回應無法驗證。");
                        using(var stream=await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using(var buffer=new MemoryStream()) {
                            byte[] chunk=new byte[4096];int read;
                            while((read=await stream.ReadAsync(chunk,0,chunk.Length,token).ConfigureAwait(false))>0) {
                                // The check runs before writing, so the buffer never goes over
                                // 32768 bytes: exactly 32768 is accepted, 32769 throws.
                                if(buffer.Length+read>32768) throw new LicenseValidationException("INVALID_RESPONSE","授權服務回應無法驗證。");
                                buffer.Write(chunk,0,read);
                            }
                            int status=(int)response.StatusCode;Dictionary<string,object> value;
                            // A strict UTF-8 decoder throws on invalid bytes, and the catch below
                            // handles that together with JSON errors.
                            try { value=Codec.ReadObject(new UTF8Encoding(false,true).GetString(buffer.ToArray())); }
                            catch(Exception ex) when(ex is ArgumentException||ex is FormatException) {
                                // A body that can't be read on a 5xx or 429 status counts as an
                                // outage, not a bad response; on any other status it throws.
                                if(status>=500||status==429) return new LicenseResponse{HttpStatus=status,ErrorCode="SERVICE_UNAVAILABLE"};
                                throw new LicenseValidationException("INVALID_RESPONSE","授權服務回應無法驗證。");
                            }
                            object okValue;
                            // Only a JSON boolean true counts; a missing field, a string "true" or
                            // a number are all failures.
                            bool ok=value.TryGetValue("ok",out okValue)&&okValue is bool&&(bool)okValue;
                            // Failure responses carry only the status and an optional "code", and
                            // no tokens.
                            if(!ok||status<200||status>=300) return new LicenseResponse{HttpStatus=status,ErrorCode=Codec.OptionalString(value,"code")};
                            // A release response carries only the server time.
                            if(operation=="release") return new LicenseResponse{Ok=true,HttpStatus=status,ServerTime=Codec.String(value,"serverTime")};
                            // The checked cast throws OverflowException if renewAfterSeconds does
                            // not fit in an int.
                            return new LicenseResponse{Ok=true,HttpStatus=status,LicenseToken=Codec.String(value,"licenseToken"),SessionToken=Codec.String(value,"sessionToken"),ServerTime=Codec.String(value,"serverTime"),RenewAfterSeconds=checked((int)Codec.Integer(value,"renewAfterSeconds"))};
                        }
                    }
                }
            }
        }
        public void Dispose(){http.Dispose();}
    }

    public sealed class VerifiedLease {
        public string LicenseId { get; internal set; } = "";
        public string SessionId { get; internal set; } = "";
        public string Plan { get; internal set; } = "";
        public long Revision { get; internal set; }
        public DateTimeOffset? LicenseExpiresAt { get; internal set; }
        /// <summary>
        /// Deadline and RenewAt use the same local-clock seconds as the timestamps given to Verify.
        /// </summary>
        internal double Deadline;
        internal double RenewAt;
    }
    public sealed class LeaseVerifier {
        private readonly CloudLicenseOptions options;
        public LeaseVerifier(CloudLicenseOptions configuration) {
            options = configuration.Snapshot();
            options.Validate();
        }
        /// <summary>
        /// requestStarted and receivedAt are local seconds taken around the transport call; prior
        /// is the lease being refreshed, or null on activation.
        /// </summary>
        public VerifiedLease Verify(LicenseResponse response, string deviceId, string nonce, double requestStarted, double receivedAt, VerifiedLease prior = null) {
            try {
                // The size and format checks run before any decoding, and the nonce must match the
                // same format as a device id.
                if(response.LicenseToken.Length>16384||!Codec.IsSession(response.SessionToken)||!Codec.IsDeviceId(deviceId)||!Codec.IsDeviceId(nonce)) throw new FormatException();
                string[] parts=response.LicenseToken.Split('.');
                if(parts.Length!=3) throw new FormatException();
                string headerText=new UTF8Encoding(false,true).GetString(Codec.Base64UrlDecode(parts[0]));
                var header=Codec.ReadObject(headerText);
                // The header must name RS256 and the configured key id, typ must be JWT if
                // present, and crit, jku and jwk are refused.
                if(Codec.String(header,"alg")!="RS256"||Codec.String(header,"kid")!=options.KeyId||(header.ContainsKey("typ")&&Codec.String(header,"typ")!="JWT")||header.ContainsKey("crit")||header.ContainsKey("jku")||header.ContainsKey("jwk")) throw new FormatException();
                using(RSA rsa=RSA.Create()) {
                    // The key comes only from the configured base64url modulus and exponent, never
                    // from the token.
                    rsa.ImportParameters(new RSAParameters{Modulus=Codec.Base64UrlDecode(options.PublicModulus),Exponent=Codec.Base64UrlDecode(options.PublicExponent)});
                    byte[] data=Encoding.ASCII.GetBytes(parts[0]+"."+parts[1]);
                    // The signature covers the first two segments exactly as received, and it is
                    // checked before the payload is parsed.
                    if(!rsa.VerifyData(data,Codec.Base64UrlDecode(parts[2]),HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1)) throw new FormatException();
                    string payloadText=new UTF8Encoding(false,true).GetString(Codec.Base64UrlDecode(parts[1]));
                    var p=Codec.ReadObject(payloadText);
                    // These checks tie the token to this device and to this request's nonce.
                    if(Codec.String(p,"iss")!=options.Issuer||Codec.String(p,"aud")!=options.Audience||Codec.String(p,"device_id")!=deviceId||Codec.String(p,"nonce")!=nonce) throw new FormatException();
                    long issued=Codec.Integer(p,"iat"),notBefore=Codec.Integer(p,"nbf"),expires=Codec.Integer(p,"exp"),revision=Codec.Integer(p,"rev");
                    DateTimeOffset serverAt;
                    if(!DateTimeOffset.TryParse(response.ServerTime,CultureInfo.InvariantCulture,DateTimeStyles.AssumeUniversal|DateTimeStyles.AdjustToUniversal,out serverAt)) throw new FormatException();
                    long serverUnix=serverAt.ToUnixTimeSeconds();
                    // Example: if serverTime is 1000, then iat must be 1000, nbf must be between
                    // 970 and 1000, and exp must be between 1001 and 1900.
                    if(serverUnix!=issued||notBefore>issued||notBefore<issued-30||expires<=serverUnix||expires>issued+900||revision<0) throw new FormatException();
                    double trip=receivedAt-requestStarted;
                    // The round trip must be between 0 and 30 seconds, and the lease must outlive
                    // it: with 600 seconds left, a 2-second trip passes.
                    if(trip<0||trip>30||double.IsNaN(trip)||double.IsInfinity(trip)||expires-serverUnix<=trip) throw new FormatException();
                    string licenseId=Codec.String(p,"sub"),sessionId=Codec.String(p,"session_id"),plan=Codec.String(p,"plan");
                    // The session token must begin with this session id followed by a dot.
                    if(!Regex.IsMatch(licenseId,@"\A[A-Za-z0-9_-]{1,128}\z")||!Regex.IsMatch(sessionId,@"\A[a-f0-9]{32}\z")||!response.SessionToken.StartsWith(sessionId+".",StringComparison.Ordinal)||(plan!="trial"&&plan!="week"&&plan!="month"&&plan!="quarter"&&plan!="lifetime")) throw new FormatException();
                    // A refresh must keep the same license and session, and the revision must not
                    // go down.
                    if(prior!=null&&(licenseId!=prior.LicenseId||sessionId!=prior.SessionId||revision<prior.Revision)) throw new FormatException();
                    object raw;
                    // The claim must be present even when it is null, and null is allowed only for
                    // the lifetime plan.
                    if(!p.TryGetValue("license_expires_at",out raw)) throw new FormatException();
                    DateTimeOffset? licenseExpiresAt=null;
                    if(raw==null) {
                        if(plan!="lifetime") throw new FormatException();
                    } else {
                        long value=Codec.Integer(p,"license_expires_at");
                        // The license may not end before this lease does, and a trial may end at
                        // most one day after iat.
                        if(value<expires||(plan=="trial"&&value>issued+86400)) throw new FormatException();
                        licenseExpiresAt=DateTimeOffset.FromUnixTimeSeconds(value);
                    }
                    if(response.RenewAfterSeconds<30||response.RenewAfterSeconds>300) throw new FormatException();
                    return new VerifiedLease{
                        LicenseId=licenseId,SessionId=sessionId,Plan=plan,Revision=revision,LicenseExpiresAt=licenseExpiresAt,
                        Deadline=requestStarted+(expires-serverUnix),
                        RenewAt=receivedAt+Math.Min(response.RenewAfterSeconds,Math.Max(1,(expires-serverUnix)-trip-1))
                    };
                }
            }
            catch(CryptographicException) { throw new LicenseValidationException("INVALID_LICENSE_SIGNATURE","雲端授權回應無法驗證，輔助功能已停止。"); }
            catch(ArgumentException) { throw new LicenseValidationException("INVALID_LICENSE_SIGNATURE","雲端授權回應無法驗證，輔助功能已停止。"); }
            catch(FormatException) { throw new LicenseValidationException("INVALID_LICENSE_SIGNATURE","雲端授權回應無法驗證，輔助功能已停止。"); }
            catch(OverflowException) { throw new LicenseValidationException("INVALID_LICENSE_SIGNATURE","雲端授權回應無法驗證，輔助功能已停止。"); }
        }
    }
}
