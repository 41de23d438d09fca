/*
 * Lets a helper process run only while its parent process passes checks and a cloud license client
 * allows features. Main opens the gate, which first checks the parent's image path and SHA-256
 * hash. It then initializes the license client with a 25-second timeout. A HelperLifetime then
 * re-checks both every 100 ms. Inputs pressed through the gate are tracked, so every pending
 * release action runs when authorization stops or the lifetime is disposed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace Elvivia.CloudHelpers
{
    static class HelperEntryPoint
    {
        [STAThread]
        static int Main(string[] args)
        {
            // Any exception from opening the gate, from the check or from Program.Run becomes exit
            // code 78. Disposing the gate releases held inputs, the license client and the parent
            // handle.
            try
            {
                using (HelperGate.Open())
                {
                    // Allowed is checked again right after Open, so Program.Run starts only if
                    // authorization holds at that moment.
                    HelperGate.Require();
                    return Program.Run(args);
                }
            }
            catch { return 78; }
        }
    }

    /// <summary>
    /// Keeps a handle to the parent process and its creation time, so IsAlive can tell that process
    /// apart from a later one that reuses the pid. ImageLock keeps the parent's image file open
    /// with read-only sharing, so other opens for writing fail while it is held.
    /// </summary>
    sealed class TrustedParent : IParentLifetime
    {
        readonly SafeProcessHandle handle;
        readonly long created;
        internal readonly FileStream ImageLock;
        /// <summary>
        /// Mirrors the record that NtQueryInformationProcess fills for information class 0. Only
        /// Parent, the parent's process id, is read.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] struct BasicInformation
        {
            internal IntPtr Reserved1, Peb, Reserved2, Reserved3, Pid, Parent;
        }
        [DllImport("ntdll.dll")] static extern int NtQueryInformationProcess(
            IntPtr process, int informationClass, ref BasicInformation value,
            int size, out int returned);
        [DllImport("kernel32.dll")] static extern IntPtr GetCurrentProcess();
        [DllImport("kernel32.dll", SetLastError = true)] static extern SafeProcessHandle OpenProcess(
            uint access, bool inherit, int pid);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool QueryFullProcessImageName(SafeProcessHandle handle, uint flags,
            StringBuilder path, ref uint size);
        [DllImport("kernel32.dll", SetLastError = true)] static extern bool GetProcessTimes(
            SafeProcessHandle handle, out long created, out long exited, out long kernel, out long user);
        [DllImport("kernel32.dll", SetLastError = true)] static extern bool GetExitCodeProcess(
            SafeProcessHandle handle, out uint code);
        public int Pid { get; private set; }
        TrustedParent(int pid, SafeProcessHandle handle, long created, FileStream image)
        {
            Pid = pid; this.handle = handle; this.created = created; ImageLock = image;
        }
        internal static TrustedParent OpenCurrent()
        {
            BasicInformation info = new BasicInformation();
            int status = NtQueryInformationProcess(GetCurrentProcess(), 0, ref info,
                Marshal.SizeOf(typeof(BasicInformation)), out int returned);
            if (status != 0) throw new UnauthorizedAccessException("Cannot verify helper parent");
            // The parent id arrives as a pointer-sized value. Values outside 1..int.MaxValue are
            // rejected before the value is narrowed to int.
            long pidValue = info.Parent.ToInt64();
            if (pidValue <= 0 || pidValue > int.MaxValue) {
                throw new UnauthorizedAccessException("Invalid helper parent");
            }
            int pid = (int)pidValue;
            // 0x1000 is PROCESS_QUERY_LIMITED_INFORMATION. That access is enough for the
            // image-name, process-times and exit-code queries.
            SafeProcessHandle process = OpenProcess(0x00001000, false, pid);
            FileStream image = null;
            try {
                // The buffer holds 32768 characters, the longest extended-length Windows path.
                // size carries the capacity in and the written length out.
                StringBuilder path = new StringBuilder(32768); uint size = (uint)path.Capacity;
                // The parent must be open, must report its image path and times, and must have an
                // exit time of zero. Otherwise the catch below releases the handle and rethrows.
                if (process.IsInvalid || !QueryFullProcessImageName(process, 0, path, ref size) ||
                    !GetProcessTimes(process, out long created, out long exited, out long kernel,
                    out long user) || exited != 0) {
                    throw new UnauthorizedAccessException("Parent unavailable");
                }
                // The parent's image must be the expected executable in the helper's own base
                // directory. Both paths are normalized and compared without regard to case.
                string expected = Path.GetFullPath(Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory, "ElviviaApp.exe"));
                if (!string.Equals(Path.GetFullPath(path.ToString()), expected,
                    StringComparison.OrdinalIgnoreCase)) {
                    throw new UnauthorizedAccessException("Start helpers from ELVIVIA");
                }
                // The same stream is hashed and then kept open with read sharing, so the file
                // cannot be opened for writing between the check and the end of the lifetime.
                image = new FileStream(expected, FileMode.Open,
                    FileAccess.Read, FileShare.Read);
                using (SHA256 sha = SHA256.Create()) {
                    // Formats the hash as uppercase hex without dashes, the form of the constant
                    // it is compared against.
                    string actual = BitConverter.ToString(sha.ComputeHash(image))
                        .Replace("-", "");
                    if (actual != "AE38D9E64E4F8609822CA52A831CF7438E7957922E720EFD9F85904F0D488315")
                        throw new UnauthorizedAccessException("Parent build mismatch");
                    TrustedParent result = new TrustedParent(pid, process, created, image);
                    // Liveness is checked after construction, so the creation time captured above
                    // is what it compares against.
                    if (!result.IsAlive()) throw new UnauthorizedAccessException("Parent exited");
                    return result;
                }
            } catch {
                // On any failure the image stream and the process handle are released before
                // rethrowing. Once result is returned, it owns both.
                image?.Dispose(); process.Dispose(); throw;
            }
        }
        /// <summary>
        /// True only while the handle is open, the creation time equals the saved one, the exit
        /// time is zero, and the exit code is STILL_ACTIVE (259).
        /// </summary>
        public bool IsAlive()
        {
            return !handle.IsClosed && !handle.IsInvalid && GetProcessTimes(
                handle, out long currentCreated, out long exited, out long kernel,
                out long user) && currentCreated == created && exited == 0 &&
                GetExitCodeProcess(handle, out uint code) && code == 259;
        }
        public void Dispose() { ImageLock.Dispose(); handle.Dispose(); }
    }

    static class HelperGate
    {
        static HelperLifetime current;
        /// <summary>
        /// The lambda reads Allowed at each press, so the check uses whatever lifetime is current
        /// at that moment.
        /// </summary>
        static readonly OwnedInputs inputs = new OwnedInputs(() => Allowed);
        internal static IDisposable Open()
        {
            // The parent is checked first, so a license client is created only after the parent
            // passes.
            TrustedParent parent = TrustedParent.OpenCurrent();
            Elvivia.CloudLicense.CloudLicenseClient client = null;
            try
            {
                client = Elvivia.CloudLicense.CloudLicenseClient.Create(
                    Elvivia.CloudIntegration.CloudBuildConfiguration.Create());
                using (CancellationTokenSource timeout =
                    new CancellationTokenSource(TimeSpan.FromSeconds(25)))
                {
                    // Blocks for up to 25 seconds. Initialization must succeed, the client must
                    // allow features, and the parent must still be alive. With no saved session,
                    // InitializeAsync returns false and the gate fails.
                    if (!client.InitializeAsync(timeout.Token).GetAwaiter().GetResult() ||
                        !client.AllowsFeatures || !parent.IsAlive())
                        throw new UnauthorizedAccessException("Cloud authorization required");
                    // The cleanup action given to the lifetime releases every held input when
                    // authorization stops or the lifetime is disposed.
                    current = new HelperLifetime(parent, client, () => inputs.ReleaseAll());
                    return current;
                }
            }
            catch { client?.Dispose(); parent.Dispose(); throw; }
        }
        /// <summary>
        /// Reading this re-checks the parent and the license. The first failure stops the lifetime
        /// for good.
        /// </summary>
        internal static bool Allowed { get { return current != null && current.Allowed; } }
        internal static int ParentPid { get { return current != null ? current.ParentPid : 0; } }
        internal static void Require()
        {
            if (!Allowed) throw new UnauthorizedAccessException("雲端授權已停止，輔助模組不再執行。");
        }
        /// <summary>
        /// OwnedInputs refuses the press once authorization has lapsed. It stores up so it can be
        /// replayed later by ReleaseInputs or by lifetime cleanup.
        /// </summary>
        internal static void InputDown(int id, Action down, Action up)
        {
            inputs.Down(id, down, up);
        }
        internal static void InputUp(int id) { inputs.Up(id); }
        internal static void ReleaseInputs() { inputs.ReleaseAll(); }
    }

    /// <summary>
    /// stoppedAt stays -1 until the first failed check and then holds the elapsed milliseconds of
    /// that stop. disposed changes from 0 to 1 only once.
    /// </summary>
    sealed class HelperLifetime : IDisposable
    {
        readonly IParentLifetime parent;
        readonly Elvivia.CloudLicense.CloudLicenseClient client;
        readonly Action cleanup;
        readonly Timer monitor;
        readonly Stopwatch elapsed = Stopwatch.StartNew();
        long stoppedAt = -1;
        int disposed;
        internal int ParentPid { get { return parent.Pid; } }
        internal HelperLifetime(IParentLifetime parent, Elvivia.CloudLicense.CloudLicenseClient client,
            Action cleanup)
        {
            this.parent = parent; this.client = client; this.cleanup = cleanup;
            // Fires on a thread-pool thread, first after 100 ms and then every 100 ms.
            monitor = new Timer(_ => Tick(), null, 100, 100);
        }
        internal bool Allowed
        {
            get
            {
                // Once stopped or disposed, Allowed stays false without querying again. An
                // exception from either check below also counts as not allowed.
                if (Volatile.Read(ref disposed) != 0 || Interlocked.Read(ref stoppedAt) >= 0) return false;
                bool allowed;
                try { allowed = parent.IsAlive() && client.AllowsFeatures; }
                catch { allowed = false; }
                if (!allowed) Stop();
                return allowed;
            }
        }
        void Stop()
        {
            // Only the caller that swaps -1 for the current time runs cleanup here. Later failures
            // keep the original stop time.
            if (Interlocked.CompareExchange(ref stoppedAt, elapsed.ElapsedMilliseconds, -1) == -1)
                cleanup();
        }
        void Tick()
        {
            try
            {
                // A tick does nothing while allowed, and after disposal it returns at once.
                if (Volatile.Read(ref disposed) != 0 || Allowed) return;
                cleanup();
                // Exits once 2000 ms have passed since the stop. For example, a stop at 5000 ms
                // exits on the first tick at or after 7000 ms, unless the lifetime is disposed
                // first.
                if (elapsed.ElapsedMilliseconds - Interlocked.Read(ref stoppedAt) >= 2000 &&
                    Volatile.Read(ref disposed) == 0) Environment.Exit(78);
            }
            catch { try { cleanup(); } catch { } Environment.Exit(78); }
        }
        public void Dispose()
        {
            // The exchange lets Dispose run once. Setting the flag makes later ticks return before
            // they reach the exit check.
            if (Interlocked.Exchange(ref disposed, 1) != 0) return;
            // Inputs are released before the client is disposed and before the parent handle and
            // image lock are closed.
            monitor.Dispose(); cleanup(); client.Dispose(); parent.Dispose();
        }
    }

    /// <summary>
    /// Records held inputs by id, each with its release action. One lock serializes presses, single
    /// releases and release-all.
    /// </summary>
    sealed class OwnedInputs
    {
        readonly Func<bool> allowed;
        readonly object gate = new object();
        readonly System.Collections.Generic.Dictionary<int, Action> held =
            new System.Collections.Generic.Dictionary<int, Action>();
        internal OwnedInputs(Func<bool> allowed) { this.allowed = allowed; }
        internal void Down(int id, Action down, Action up)
        {
            lock (gate) {
                // Authorization is checked inside the lock. A press either lands before ReleaseAll
                // takes the lock, and is released by it, or is refused after the stop.
                if (!allowed()) throw new UnauthorizedAccessException("Input authorization expired");
                // Pressing an id that is already held is ignored, so up runs at most once per held
                // press.
                if (held.ContainsKey(id)) return;
                // The entry is added before down runs. If down throws, the entry is removed and up
                // is tried to undo a partial press before rethrowing.
                held.Add(id, up);
                try { down(); return; }
                catch {
                    held.Remove(id);
                    try { up(); } catch { }
                    throw;
                }
            }
        }
        internal void Up(int id)
        {
            lock (gate) {
                Action up;
                if (!held.TryGetValue(id, out up)) return;
                // The entry is removed before up runs, so the id is no longer held even if up
                // throws.
                held.Remove(id);
                up();
            }
        }
        internal void ReleaseAll()
        {
            lock (gate) {
                // The actions are copied and the map is cleared before any of them runs. Each
                // failure is swallowed, so one bad release does not skip the rest.
                System.Collections.Generic.List<Action> actions =
                    new System.Collections.Generic.List<Action>(held.Values);
                held.Clear();
                foreach (Action action in actions) {
                    try { action(); } catch { }
                }
            }
        }
    }
}
