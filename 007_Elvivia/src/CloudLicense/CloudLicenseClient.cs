/*
 * Keeps a cloud license lease for this device. It activates with a serial or refreshes with the
 * saved session token, verifies each response, stores the new token, and publishes LicenseSnapshot
 * values through StateChanged. A one-slot semaphore serializes requests, and an epoch tag lets
 * Release and Dispose invalidate requests still in flight. A one-second timer refreshes after the
 * renewal time, and readers call CheckCurrentLease so a lease past its deadline is dropped.
 * Temporary failures keep the lease and delay retries by 30 seconds; denials clear both the lease
 * and the stored session.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Elvivia.CloudLicense
{
    public sealed class CloudLicenseClient : IDisposable
    {
        readonly object gate = new object();
        readonly ILicenseStore store;
        readonly ILicenseTransport transport;
        readonly LeaseVerifier verifier;
        readonly IMonotonicClock clock;
        /// <summary>
        /// operation allows one network request at a time, and the shutdown source cancels waits
        /// and sends on Dispose.
        /// </summary>
        readonly SemaphoreSlim operation = new SemaphoreSlim(1, 1);
        readonly CancellationTokenSource shutdown = new CancellationTokenSource();
        readonly Timer timer;
        SavedIdentity identity;
        VerifiedLease lease;
        bool disposed;
        /// <summary>
        /// epoch is bumped by Release and Dispose, and a request captured under an older epoch
        /// discards its result.
        /// </summary>
        int epoch;
        /// <summary>
        /// polling is 1 while a timer-driven poll runs, so overlapping ticks return instead of
        /// queueing.
        /// </summary>
        int polling;
        /// <summary>
        /// retryAt is a clock time in seconds before which polling does not refresh. 0 means there
        /// is no delay.
        /// </summary>
        double retryAt;
        LicenseSnapshot state = new LicenseSnapshot(LicensePhase.Locked, false, "請連線並輸入授權序號。", "", null, 0);
        public event Action<LicenseSnapshot> StateChanged;
        public CloudLicenseClient(CloudLicenseOptions options, ILicenseStore store,
            ILicenseTransport transport,
            IMonotonicClock monotonicClock = null, bool autoRefresh = true)
        {
            verifier = new LeaseVerifier(options);
            this.store = store;
            this.transport = transport;
            clock = monotonicClock ?? new StopwatchClock();
            identity = store.Load();
            // The stored identity needs a well-formed device id and a session token that is either
            // empty or well-formed. Otherwise construction throws.
            if (!Codec.IsDeviceId(identity.DeviceId) || (identity.SessionToken != "" &&
                !Codec.IsSession(identity.SessionToken))) throw new LicenseValidationException(
                    "LOCAL_IDENTITY_INVALID", "本機授權資料無法驗證。");
            // The reactivation flag only changes the initial message. The phase stays Locked.
            if (identity.RequiresReactivation) state = new LicenseSnapshot(
                LicensePhase.Locked, false, "裝置識別已更新或與快取不符，舊工作階段已清除。請重新輸入序號；若有設備限制，請由管理員解除舊綁定。",
                "", null, 0);
            // Ticks after one second and then every second. With autoRefresh false, the caller
            // must call PollAsync itself.
            if (autoRefresh) timer = new Timer(_ => StartPoll(), null, 1000, 1000);
        }
        public static CloudLicenseClient Create(CloudLicenseOptions options)
        {
            return new CloudLicenseClient(options,
                new ProtectedLicenseStore(), new HttpsLicenseTransport(options));
        }
        public LicenseSnapshot Snapshot
        {
            get
            {
                CheckCurrentLease();
                // With a lease and an allowing state, the remaining seconds are recomputed on each
                // read. For example, deadline 1000 at clock 940 gives 60, floored at 0.
                lock (gate) return lease != null && state.Allowed
                    ? new LicenseSnapshot(state.Phase, true, state.Message, lease.Plan,
                        lease.LicenseExpiresAt, (int)Math.Max(0, lease.Deadline - clock.Seconds))
                    : state;
            }
        }
        public bool AllowsFeatures
        {
            get
            {
                CheckCurrentLease();
                // Only the deadline is compared, not the phase. A lease kept through a temporary
                // failure therefore still allows features.
                lock (gate) return !disposed && lease != null && clock.Seconds < lease.Deadline;
            }
        }
        public string DeviceId { get { return identity.DeviceId; } }
        public Task<bool> InitializeAsync(CancellationToken cancellation = default(CancellationToken))
        {
            // Without a saved session there is nothing to refresh, so this completes false with no
            // network call.
            return identity.SessionToken == "" ? Task.FromResult(false)
                : RequestAsync("refresh", "", cancellation);
        }
        public Task<bool> ActivateAsync(string serial,
            CancellationToken cancellation = default(CancellationToken))
        {
            // The serial is uppercased and spaces and dashes are removed. It must then be CSO
            // followed by exactly 32 hex digits.
            string key = Regex.Replace((serial ?? "").ToUpperInvariant(), @"[\s-]", "");
            if (!Regex.IsMatch(key, @"\ACSO[A-F0-9]{32}\z"))
            {
                // A malformed serial also clears any current lease before returning false.
                Change(new LicenseSnapshot(LicensePhase.Locked, false,
                    "請輸入完整的新式雲端序號。", "", null, 0), true);
                return Task.FromResult(false);
            }
            return RequestAsync("activate", key, cancellation);
        }
        public Task<bool> RefreshNowAsync(CancellationToken cancellation = default(CancellationToken))
        {
            return RequestAsync("refresh", "", cancellation);
        }
        async Task<bool> RequestAsync(string action, string key, CancellationToken cancellation)
        {
            int requestEpoch;
            // The epoch is captured before waiting, so a Release or Dispose while this request is
            // queued makes it drop out.
            lock (gate) { if (disposed) return false; requestEpoch = epoch; }
            using (CancellationTokenSource linked = CancellationTokenSource
                .CreateLinkedTokenSource(cancellation, shutdown.Token))
            {
                // Either the caller or Dispose can cancel the wait for the single slot. In that
                // case this returns false without sending.
                try { await operation.WaitAsync(linked.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { return false; }
                try
                {
                    lock (gate) { if (disposed || requestEpoch != epoch) return false; }
                    // A lease past its deadline is expired first, so a refresh then passes no
                    // prior lease to the verifier.
                    CheckCurrentLease();
                    if (action == "refresh" && identity.SessionToken == "") return false;
                    VerifiedLease prior;
                    lock (gate) prior = action == "refresh" ? lease : null;
                    // Checking is published only on activation or when no usable lease exists, and
                    // that clears the lease. A refresh over a valid lease keeps features running
                    // during the round trip.
                    if (prior == null || action == "activate") Change(new LicenseSnapshot(
                        LicensePhase.Checking, false, "正在連線驗證授權…", "", null, 0), true);
                    // Each request gets a fresh nonce, which the verifier receives along with the
                    // response.
                    string nonce = Codec.RandomToken();
                    var request = new Dictionary<string, object>
                    {
                        { "deviceId", identity.DeviceId }, { "clientNonce", nonce }
                    };
                    // Activation sends the normalized serial under "key". Refresh sends the saved
                    // token under "sessionToken".
                    request[action == "activate" ? "key" : "sessionToken"] = action == "activate"
                        ? key : identity.SessionToken;
                    // Taken before sending, and passed to the verifier together with the time
                    // after the response.
                    double started = clock.Seconds;
                    LicenseResponse response = await transport.SendAsync(action, request,
                        linked.Token).ConfigureAwait(false);
                    // The result is discarded if disposal, release or cancellation happened during
                    // the round trip.
                    lock (gate) if (disposed || requestEpoch != epoch
                            || linked.IsCancellationRequested) return false;
                    if (!response.Ok)
                    {
                        // Server errors, 429 and the two named codes count as temporary: the lease
                        // is kept and retries wait 30 seconds.
                        if (response.HttpStatus >= 500 || response.HttpStatus == 429 ||
                            response.ErrorCode == "RATE_LIMITED" ||
                            response.ErrorCode == "SERVICE_UNAVAILABLE")
                        {
                            TemporaryFailure();
                            return false;
                        }
                        // Any other rejection clears the stored session and the lease, and maps
                        // the error code to a Denied message.
                        ClearSavedSession();
                        Change(new LicenseSnapshot(LicensePhase.Denied, false,
                            ErrorMessage(response.ErrorCode), "", null, 0), true); return false;
                    }
                    // Verify gets the nonce, both timestamps and the prior lease. Validation,
                    // format and argument exceptions are caught below and become Denied.
                    VerifiedLease verified = verifier.Verify(response, identity.DeviceId, nonce,
                        started, clock.Seconds, prior);
                    lock (gate)
                    {
                        if (disposed || requestEpoch != epoch || linked.IsCancellationRequested) return false;
                        // Under the same lock as the epoch check, the new token is written to the
                        // store before memory adopts it.
                        store.Save(new SavedIdentity
                        {
                            DeviceId = identity.DeviceId,
                            SessionToken = response.SessionToken
                        });
                        // Cancellation is checked again after saving. If it arrived, the token
                        // just saved is wiped instead of adopted.
                        if (linked.IsCancellationRequested)
                        {
                            ClearSavedSession();
                            return false;
                        }
                        identity.SessionToken = response.SessionToken;
                        lease = verified;
                        retryAt = 0;
                    }
                    // clearLease is false here, so the lease just stored stays while Active is
                    // published.
                    Change(ActiveState(), false); return true;
                }
                catch (LicenseValidationException exception)
                {
                    // A response that fails validation clears the saved session, and Denied clears
                    // the lease.
                    ClearSavedSession();
                    Change(new LicenseSnapshot(LicensePhase.Denied, false,
                        exception.Message, "", null, 0), true);
                    return false;
                }
                catch (Exception exception) when (exception is System.Net.Http.HttpRequestException ||
                    exception is TaskCanceledException || exception is System.IO.IOException ||
                    exception is UnauthorizedAccessException)
                {
                    // Network, timeout, I/O and access errors are treated as temporary, unless the
                    // client is shutting down.
                    if (!shutdown.IsCancellationRequested) TemporaryFailure();
                    return false;
                }
                catch (OperationCanceledException) { return false; }
                catch (Exception exception) when (exception is FormatException ||
                    exception is ArgumentException || exception is OverflowException)
                {
                    // A malformed response is handled like a denial: the session is cleared and
                    // the lease is dropped.
                    ClearSavedSession();
                    Change(new LicenseSnapshot(LicensePhase.Denied, false,
                        "授權服務回應無法驗證，輔助功能已停止。", "", null, 0), true);
                    return false;
                }
                finally { operation.Release(); }
            }
        }
        public async Task ReleaseAsync(CancellationToken cancellation = default(CancellationToken))
        {
            string session;
            // The epoch bump invalidates any request in flight, so it cannot store a new token
            // after this release.
            lock (gate) { if (disposed) return; epoch++; session = identity.SessionToken; }
            // Local state is cleared before the server is told. The device stays unlicensed even
            // if the release call fails or is cancelled.
            ClearSavedSession();
            Change(new LicenseSnapshot(LicensePhase.Locked, false,
                "本機授權工作階段已停止。", "", null, 0), true);
            using (CancellationTokenSource linked = CancellationTokenSource
                .CreateLinkedTokenSource(cancellation, shutdown.Token))
            {
                bool acquired = false;
                try
                {
                    // Waits behind any running request. Exceptions from waiting or sending reach
                    // the caller, and the slot is released only if it was taken.
                    await operation.WaitAsync(linked.Token).ConfigureAwait(false);
                    acquired = true;
                    if (session != "")
                        await transport.SendAsync("release", new Dictionary<string, object>
                        {
                            { "deviceId", identity.DeviceId }, { "sessionToken", session },
                            { "clientNonce", Codec.RandomToken() }
                        }, linked.Token).ConfigureAwait(false);
                }
                finally { if (acquired) operation.Release(); }
            }
        }
        public void CheckCurrentLease()
        {
            bool expired;
            lock (gate)
            {
                // Compared against the monotonic clock. The lease is cleared under the lock, and
                // the event is raised outside it.
                expired = !disposed && lease != null && clock.Seconds >= lease.Deadline;
                if (expired) lease = null;
            }
            if (expired) Change(new LicenseSnapshot(LicensePhase.Expired, false,
                "授權憑證已到期，請恢復連線驗證；輔助功能已停止。", "", null, 0), false);
        }
        public async Task PollAsync()
        {
            CheckCurrentLease();
            bool shouldRefresh;
            // Refreshes only when a lease is held and the clock has passed both RenewAt and
            // retryAt. For example, with RenewAt 600, retryAt 930 and clock 700, it waits until
            // 930.
            lock (gate)
                shouldRefresh = !disposed && lease != null && clock.Seconds >= lease.RenewAt && clock.Seconds >= retryAt;
            if (shouldRefresh)
                await RefreshNowAsync().ConfigureAwait(false);
        }
        async void StartPoll()
        {
            // A tick that arrives while a poll is still running returns at once.
            if (Interlocked.Exchange(ref polling, 1) != 0) return;
            // An async void method has no task to carry a failure, so any exception is caught
            // here. It becomes Denied with the lease cleared.
            try { await PollAsync().ConfigureAwait(false); }
            catch
            {
                Change(new LicenseSnapshot(LicensePhase.Denied, false,
                    "授權更新發生錯誤，輔助功能已停止。", "", null, 0), true);
            }
            finally { Interlocked.Exchange(ref polling, 0); }
        }
        LicenseSnapshot ActiveState()
        {
            lock (gate)
            {
                // A lease that lapsed between verification and this call produces Expired instead
                // of Active.
                if (lease == null || clock.Seconds >= lease.Deadline) return new LicenseSnapshot(
                    LicensePhase.Expired, false, "授權憑證已到期。", "", null, 0);
                return new LicenseSnapshot(LicensePhase.Active, true, "雲端授權有效",
                    lease.Plan, lease.LicenseExpiresAt,
                    (int)Math.Max(0, lease.Deadline - clock.Seconds));
            }
        }
        void TemporaryFailure()
        {
            CheckCurrentLease();
            LicenseSnapshot snapshot;
            lock (gate)
            {
                // The next automatic refresh waits at least 30 seconds from now.
                retryAt = clock.Seconds + 30;
                // While the lease is still valid, the failure snapshot stays allowed with its
                // remaining seconds. Otherwise it is not allowed and shows zero.
                bool active = lease != null && clock.Seconds < lease.Deadline;
                snapshot = new LicenseSnapshot(LicensePhase.TemporaryNetworkFailure, active,
                    active ? "授權連線暫時失敗；目前憑證到期前仍可使用。"
                    : "無法連線驗證授權，輔助功能未啟用。",
                    lease?.Plan ?? "", lease?.LicenseExpiresAt,
                    active ? (int)Math.Max(0, lease.Deadline - clock.Seconds) : 0);
            }
            Change(snapshot, false);
        }
        void ClearSavedSession()
        {
            lock (gate) {
                identity.SessionToken = "";
                // Saves the device id with no session. Save errors are ignored, so the in-memory
                // token is still cleared.
                try { store.Save(new SavedIdentity { DeviceId = identity.DeviceId }); }
                catch { }
            }
        }
        void Change(LicenseSnapshot next, bool clearLease = false)
        {
            lock (gate)
            {
                // After disposal, only the Disposed state may be published.
                if (disposed && next.Phase != LicensePhase.Disposed) return;
                if (clearLease) lease = null;
                state = next;
            }
            // The handler runs outside the lock, so subscribers do not hold gate while they run.
            var handler = StateChanged;
            if (handler != null) handler(next);
        }
        public void Dispose()
        {
            // disposed, the dropped lease and the epoch bump are set together, so in-flight
            // requests discard their results.
            lock (gate) { if (disposed) return; disposed = true; lease = null; epoch++; }
            shutdown.Cancel();
            if (timer != null) timer.Dispose();
            transport.Dispose();
            Change(new LicenseSnapshot(LicensePhase.Disposed, false, "授權工作階段已結束。", "", null, 0), false);
        }
        /// <summary>
        /// Maps known server error codes to messages. Any other code, including empty, gets a
        /// generic denial message.
        /// </summary>
        static string ErrorMessage(string code)
        {
            if (code == "INVALID_KEY") return "序號無效，請確認輸入內容。";
            if (code == "LICENSE_REVOKED") return "此序號已停用，請聯絡管理員。";
            if (code == "LICENSE_EXPIRED") return "序號已到期，請聯絡管理員續期。";
            if (code == "DEVICE_LIMIT") return "此序號已綁定其他裝置，請聯絡管理員解除綁定。";
            if (code == "SESSION_REPLACED") return "此工作階段已由另一個登入取代，輔助功能已停止。";
            if (code == "SESSION_INVALID") return "授權工作階段已失效，請重新輸入序號。";
            if (code == "NONCE_REUSED") return "授權請求無法驗證，請重新啟用。";
            return "雲端授權未通過，輔助功能已停止。";
        }
    }
    static class Codec
    {
        internal static string RandomToken()
        {
            // 32 random bytes encode to a 43-character base64url token once the single padding
            // character is trimmed.
            byte[] bytes = new byte[32];
            using (RandomNumberGenerator generator = RandomNumberGenerator.Create())
            {
                generator.GetBytes(bytes);
                return Base64Url(bytes);
            }
        }
        internal static string Base64Url(byte[] value)
        {
            return Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
        internal static byte[] Base64UrlDecode(string text)
        {
            // A length with remainder 1 mod 4 cannot be base64, so it is rejected. Otherwise
            // padding is restored: length 43 gets one '=', and length 42 gets two.
            if (string.IsNullOrEmpty(text) || !Regex.IsMatch(text, @"\A[A-Za-z0-9_-]+\z") || text.Length % 4 == 1)
                throw new FormatException();
            return Convert.FromBase64String(text.Replace('-', '+').Replace('_', '/') + new string('=', (4 - text.Length % 4) % 4));
        }
        /// <summary>
        /// Accepts 16 to 128 URL-safe characters. Null is treated as empty and fails.
        /// </summary>
        internal static bool IsDeviceId(string text) { return Regex.IsMatch(text ?? "", @"\A[A-Za-z0-9_-]{16,128}\z"); }
        /// <summary>
        /// Accepts 32 lowercase hex characters, a dot, and 43 base64url characters, the same length
        /// as RandomToken output.
        /// </summary>
        internal static bool IsSession(string text) { return Regex.IsMatch(text ?? "", @"\A[a-f0-9]{32}\.[A-Za-z0-9_-]{43}\z"); }
        internal static System.Web.Script.Serialization.JavaScriptSerializer Serializer()
        {
            // JSON input is limited to 32K characters and nesting depth 12.
            return new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 32 * 1024, RecursionLimit = 12 };
        }
        internal static string Json(object value) { return Serializer().Serialize(value); }
        internal static Dictionary<string, object> ReadObject(string text)
        {
            // Top-level JSON that is not an object throws FormatException.
            return Serializer().DeserializeObject(text) as Dictionary<string, object> ?? throw new FormatException();
        }
        internal static string String(Dictionary<string, object> obj, string name)
        {
            object value; string text;
            // Throws FormatException when the value is missing or not a string. OptionalString
            // returns "" instead.
            if (obj.TryGetValue(name, out value) && (text = value as string) != null) return text;
            throw new FormatException();
        }
        internal static string OptionalString(Dictionary<string, object> obj, string name)
        {
            object value; string text;
            if (obj.TryGetValue(name, out value) && (text = value as string) != null) return text;
            return "";
        }
        internal static long Integer(Dictionary<string, object> obj, string name)
        {
            object value;
            if (!obj.TryGetValue(name, out value)) throw new FormatException();
            // Only int or long values are accepted, and any other value type throws
            // FormatException.
            if (value is int) return (int)value;
            if (value is long) return (long)value;
            throw new FormatException();
        }
    }
}
