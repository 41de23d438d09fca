/*
 * Keeps a cloud license session for this device and reports whether features may run. Activate,
 * refresh and release requests go through the transport. LeaseVerifier checks each successful
 * response against the device id, a fresh nonce and the request timing, and the resulting lease
 * lasts until its Deadline on the monotonic clock. A one-second timer calls PollAsync, which
 * refreshes once the clock passes RenewAt and any retry delay. Fields are guarded by gate, the
 * semaphore allows one request at a time, epoch voids requests started before a release or
 * disposal, and every state change goes through Change.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Elvivia.CloudLicense
{
    /// <summary>Runs the cloud license state machine.</summary>
    public sealed class CloudLicenseClient : IDisposable
    {
        /// <summary>
        /// Guards lease, state, the session token, epoch, retryAt and disposed.
        /// </summary>
        readonly object gate = new object();
        readonly SemaphoreSlim operation = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Cancelled by Dispose and linked into every request and release.
        /// </summary>
        readonly CancellationTokenSource shutdown = new CancellationTokenSource();
        readonly ILicenseStore store;
        readonly ILicenseTransport transport;
        readonly LeaseVerifier verifier;
        readonly IMonotonicClock clock;
        readonly Timer timer;
        SavedIdentity identity;
        VerifiedLease lease;
        bool disposed;
        /// <summary>
        /// Raised by ReleaseAsync and Dispose; a request that captured an older value discards its
        /// result.
        /// </summary>
        int epoch;
        /// <summary>
        /// 0 or 1; stops overlapping timer ticks from starting a second poll.
        /// </summary>
        int polling;
        /// <summary>
        /// Clock seconds before which PollAsync will not refresh. TemporaryFailure sets it 30 s
        /// ahead; a success resets it to 0.
        /// </summary>
        double retryAt;
        LicenseSnapshot state = new LicenseSnapshot(LicensePhase.Locked, false, "請連線並輸入授權序號。", "", null, 0);
        public event Action<LicenseSnapshot> StateChanged;

        public CloudLicenseClient(CloudLicenseOptions options, ILicenseStore store, ILicenseTransport transport,
            IMonotonicClock monotonicClock = null, bool autoRefresh = true)
        {
            verifier = new LeaseVerifier(options);
            this.store = store;
            this.transport = transport;
            clock = monotonicClock ?? new StopwatchClock();
            identity = store.Load();
            // The stored device id must be well formed, and the session must be empty or well
            // formed; otherwise construction throws.
            if (!Codec.IsDeviceId(identity.DeviceId) ||
                (identity.SessionToken != "" && !Codec.IsSession(identity.SessionToken)))
                throw new LicenseValidationException("LOCAL_IDENTITY_INVALID", "本機授權資料無法驗證。");
            // Only the initial message changes; the phase stays Locked either way.
            if (identity.RequiresReactivation)
                state = new LicenseSnapshot(LicensePhase.Locked, false,
                    "裝置識別已更新或與快取不符，舊工作階段已清除。請重新輸入序號；若有設備限制，請由管理員解除舊綁定。",
                    "", null, 0);
            // Fires first after 1 s, then every second; there is no timer when autoRefresh is
            // false.
            if (autoRefresh) timer = new Timer(_ => StartPoll(), null, 1000, 1000);
        }

        public static CloudLicenseClient Create(CloudLicenseOptions options)
        {
            return new CloudLicenseClient(options, new ProtectedLicenseStore(null, null), new HttpsLicenseTransport(options));
        }

        public LicenseSnapshot Snapshot
        {
            get
            {
                // Drops an expired lease first. While a lease is held, remaining seconds are
                // computed now, e.g. Deadline 1000 and clock 940.5 give 59 after truncation.
                CheckCurrentLease();
                lock (gate)
                    return lease != null && state.Allowed
                        ? new LicenseSnapshot(state.Phase, true, state.Message, lease.Plan,
                            lease.LicenseExpiresAt, (int)Math.Max(0, lease.Deadline - clock.Seconds))
                        : state;
            }
        }
        public bool AllowsFeatures
        {
            // Depends only on the lease and its deadline, not on the phase, so a network failure
            // with an unexpired lease still allows features.
            get { CheckCurrentLease(); lock (gate) return !disposed && lease != null && clock.Seconds < lease.Deadline; }
        }
        public string DeviceId { get { return identity.DeviceId; } }

        public Task<bool> InitializeAsync(CancellationToken cancellation = default(CancellationToken))
        {
            // No saved session means false with no request and no state change.
            if (identity.SessionToken == "") return Task.FromResult(false);
            return RequestAsync("refresh", "", cancellation);
        }

        public Task<bool> ActivateAsync(string serial, CancellationToken cancellation = default(CancellationToken))
        {
            // Uppercases the serial and strips whitespace and hyphens, so "cso-ab12 ..." becomes
            // "CSOAB12...". It must then be CSO followed by 32 hex digits; anything else clears
            // the lease and sets Locked.
            string key = Regex.Replace((serial ?? "").ToUpperInvariant(), @"[\s-]", "");
            if (!Regex.IsMatch(key, "\\ACSO[A-F0-9]{32}\\z"))
            {
                Change(new LicenseSnapshot(LicensePhase.Locked, false, "請輸入完整的新式雲端序號。", "", null, 0), true);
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
            // Epoch is captured before waiting, so a release during the wait voids this request.
            lock (gate) { if (disposed) return false; requestEpoch = epoch; }
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation, shutdown.Token))
            {
                try { await operation.WaitAsync(linked.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { return false; }
                try
                {
                    lock (gate) { if (disposed || requestEpoch != epoch) return false; }
                    CheckCurrentLease();
                    // The session may have been cleared while this request waited.
                    if (action == "refresh" && identity.SessionToken == "") return false;
                    VerifiedLease prior;
                    // A refresh passes the current lease to the verifier as prior. Checking, which
                    // clears the lease, is shown only when there is no lease to keep, so a
                    // background refresh leaves features running.
                    lock (gate) prior = action == "refresh" ? lease : null;
                    if (prior == null || action == "activate")
                        Change(new LicenseSnapshot(LicensePhase.Checking, false, "正在連線驗證授權…", "", null, 0), true);
                    string nonce = Codec.RandomToken();
                    var request = new Dictionary<string, object> { ["deviceId"] = identity.DeviceId, ["clientNonce"] = nonce };
                    request[action == "activate" ? "key" : "sessionToken"] = action == "activate" ? key : identity.SessionToken;
                    // Start time is taken before sending and passed to the verifier with the
                    // finish time.
                    double started = clock.Seconds;
                    var response = await transport.SendAsync(action, request, linked.Token).ConfigureAwait(false);
                    lock (gate) if (disposed || requestEpoch != epoch || linked.IsCancellationRequested) return false;
                    if (!response.Ok)
                    {
                        // Server errors, 429 and the two rate or availability codes are temporary:
                        // the lease holds until its deadline and a retry waits 30 s. Any other
                        // error clears the session and lease and sets Denied.
                        if (response.HttpStatus >= 500 || response.HttpStatus == 429 ||
                            response.ErrorCode == "RATE_LIMITED" || response.ErrorCode == "SERVICE_UNAVAILABLE")
                        {
                            TemporaryFailure();
                            return false;
                        }
                        ClearSavedSession();
                        Change(new LicenseSnapshot(LicensePhase.Denied, false, ErrorMessage(response.ErrorCode), "", null, 0), true);
                        return false;
                    }
                    var verified = verifier.Verify(response, identity.DeviceId, nonce, started, clock.Seconds, prior);
                    lock (gate)
                    {
                        if (disposed || requestEpoch != epoch || linked.IsCancellationRequested) return false;
                        // The new session is saved before it is adopted in memory. If cancellation
                        // arrives right after the save, both copies are cleared.
                        store.Save(new SavedIdentity { DeviceId = identity.DeviceId, SessionToken = response.SessionToken });
                        if (linked.IsCancellationRequested) { ClearSavedSession(); return false; }
                        identity.SessionToken = response.SessionToken;
                        lease = verified; retryAt = 0;
                    }
                    Change(ActiveState());
                    return true;
                }
                catch (LicenseValidationException ex)
                {
                    ClearSavedSession();
                    Change(new LicenseSnapshot(LicensePhase.Denied, false, ex.Message, "", null, 0), true);
                    return false;
                }
                catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException ||
                    ex is System.IO.IOException || ex is UnauthorizedAccessException)
                {
                    if (!shutdown.IsCancellationRequested) TemporaryFailure();
                    return false;
                }
                catch (OperationCanceledException) { return false; }
                catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is OverflowException)
                {
                    ClearSavedSession();
                    Change(new LicenseSnapshot(LicensePhase.Denied, false, "授權服務回應無法驗證，輔助功能已停止。", "", null, 0), true);
                    return false;
                }
                finally { operation.Release(); }
            }
        }

        public async Task ReleaseAsync(CancellationToken cancellation = default(CancellationToken))
        {
            string session;
            // Raising epoch first makes in-flight requests drop their results. Local state clears
            // before the server is told, so features stop even if the release call fails.
            lock (gate) { if (disposed) return; epoch++; session = identity.SessionToken; }
            ClearSavedSession();
            Change(new LicenseSnapshot(LicensePhase.Locked, false, "本機授權工作階段已停止。", "", null, 0), true);
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation, shutdown.Token))
            {
                bool acquired = false;
                try
                {
                    // Waits for any in-flight request; the release is sent only if a session
                    // existed, and send errors reach the caller.
                    await operation.WaitAsync(linked.Token).ConfigureAwait(false); acquired = true;
                    if (session != "")
                        await transport.SendAsync("release", new Dictionary<string, object>
                        {
                            ["deviceId"] = identity.DeviceId, ["sessionToken"] = session, ["clientNonce"] = Codec.RandomToken()
                        }, linked.Token).ConfigureAwait(false);
                }
                finally { if (acquired) operation.Release(); }
            }
        }

        public void CheckCurrentLease()
        {
            bool expired;
            // The lease is dropped once the clock reaches Deadline, and the state becomes Expired.
            lock (gate) { expired = !disposed && lease != null && clock.Seconds >= lease.Deadline; if (expired) lease = null; }
            if (expired)
                Change(new LicenseSnapshot(LicensePhase.Expired, false, "授權憑證已到期，請恢復連線驗證；輔助功能已停止。", "", null, 0));
        }
        public async Task PollAsync()
        {
            CheckCurrentLease();
            bool due;
            // Nothing is due without a lease, so after expiry or denial background refreshes stop
            // until an explicit call.
            lock (gate) due = !disposed && lease != null && clock.Seconds >= lease.RenewAt && clock.Seconds >= retryAt;
            if (due) await RefreshNowAsync().ConfigureAwait(false);
        }
        async void StartPoll()
        {
            if (Interlocked.Exchange(ref polling, 1) != 0) return;
            try { await PollAsync().ConfigureAwait(false); }
            catch { Change(new LicenseSnapshot(LicensePhase.Denied, false, "授權更新發生錯誤，輔助功能已停止。", "", null, 0), true); }
            finally { Interlocked.Exchange(ref polling, 0); }
        }
        LicenseSnapshot ActiveState()
        {
            lock (gate)
            {
                if (lease == null || clock.Seconds >= lease.Deadline)
                    return new LicenseSnapshot(LicensePhase.Expired, false, "授權憑證已到期。", "", null, 0);
                return new LicenseSnapshot(LicensePhase.Active, true, "雲端授權有效", lease.Plan,
                    lease.LicenseExpiresAt, (int)Math.Max(0, lease.Deadline - clock.Seconds));
            }
        }
        void TemporaryFailure()
        {
            CheckCurrentLease();
            LicenseSnapshot next;
            lock (gate)
            {
                // Example: at clock 100 the next poll can refresh from 130. An unexpired lease
                // keeps the snapshot allowed.
                retryAt = clock.Seconds + 30;
                bool valid = lease != null && clock.Seconds < lease.Deadline;
                next = new LicenseSnapshot(LicensePhase.TemporaryNetworkFailure, valid,
                    valid ? "授權連線暫時失敗；目前憑證到期前仍可使用。" : "無法連線驗證授權，輔助功能未啟用。",
                    lease != null ? lease.Plan : "", lease != null ? lease.LicenseExpiresAt : null,
                    valid ? (int)Math.Max(0, lease.Deadline - clock.Seconds) : 0);
            }
            Change(next);
        }
        void ClearSavedSession()
        {
            lock (gate)
            {
                identity.SessionToken = "";
                // Save errors are ignored so the in-memory session is always cleared.
                try { store.Save(new SavedIdentity { DeviceId = identity.DeviceId }); }
                catch {}
            }
        }
        void Change(LicenseSnapshot next, bool clearLease = false)
        {
            lock (gate)
            {
                // After disposal only the Disposed state is accepted.
                if (disposed && next.Phase != LicensePhase.Disposed) return;
                if (clearLease) lease = null;
                state = next;
            }
            // Handlers run outside the lock, on the calling thread.
            var changed = StateChanged; if (changed != null) changed(next);
        }
        public void Dispose()
        {
            lock (gate) { if (disposed) return; disposed = true; lease = null; epoch++; }
            // Cancelling shutdown aborts pending semaphore waits and sends.
            shutdown.Cancel();
            if (timer != null) timer.Dispose();
            transport.Dispose();
            Change(new LicenseSnapshot(LicensePhase.Disposed, false, "授權工作階段已結束。", "", null, 0));
        }
        /// <summary>
        /// Unknown or null codes get the generic denial message.
        /// </summary>
        static string ErrorMessage(string code)
        {
            switch (code)
            {
                case "INVALID_KEY": return "序號無效，請確認輸入內容。";
                case "LICENSE_REVOKED": return "此序號已停用，請聯絡管理員。";
                case "LICENSE_EXPIRED": return "序號已到期，請聯絡管理員續期。";
                case "DEVICE_LIMIT": return "此序號已綁定其他裝置，請聯絡管理員解除綁定。";
                case "SESSION_REPLACED": return "此工作階段已由另一個登入取代，輔助功能已停止。";
                case "SESSION_INVALID": return "授權工作階段已失效，請重新輸入序號。";
                case "NONCE_REUSED": return "授權請求無法驗證，請重新啟用。";
                default: return "雲端授權未通過，輔助功能已停止。";
            }
        }
    }
}
