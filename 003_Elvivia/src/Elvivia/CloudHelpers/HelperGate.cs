/*
 * Lets a helper executable run only while its parent process is the hash-matched ElviviaApp.exe
 * from the helper's own directory and a cloud license client allows features. Main opens the gate,
 * which verifies the parent, initializes a CloudLicenseClient and wraps both in a HelperLifetime
 * whose timer re-checks them every 100 ms. Require then confirms the gate before Program.Run
 * starts. HelperGate keeps that lifetime in one static field, which Allowed, ParentPid and the
 * input methods all read. OwnedInputs records each pressed input with its release action, so the
 * lifetime's cleanup callback can release them all once authorization is lost.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace Elvivia.CloudHelpers
{
    /// <summary>Only the main process, after cloud verification, may start a helper.</summary>
    internal static class HelperEntryPoint
    {
        /// <summary>
        /// Any exception from verification, authorization or Run becomes exit code 78. The using
        /// block disposes the lifetime, with its timer, held inputs, cloud client and parent
        /// handle, when Run returns.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            try
            {
                using (HelperGate.Open())
                {
                    // Allowed queries parent liveness and the lease again, so a parent that exited
                    // after Open is still rejected here.
                    HelperGate.Require();
                    return Elvivia.Hideout.Program.Run(args);
                }
            }
            catch { return 78; }
        }
    }

    /// <summary>
    /// Holds a limited query handle to the parent and its recorded creation time, so a process that
    /// later reuses the same PID fails IsAlive. It also keeps the parent's executable open for
    /// reading.
    /// </summary>
    internal sealed class TrustedParent : IParentLifetime
    {
        public int Pid { get; private set; }
        readonly SafeProcessHandle handle;
        /// <summary>
        /// Creation time from GetProcessTimes at verification; every IsAlive call must see the same
        /// value.
        /// </summary>
        readonly long created;
        internal readonly FileStream ImageLock;
        private TrustedParent(int pid, SafeProcessHandle handle, long created, FileStream image)
        {
            Pid = pid; this.handle = handle; this.created = created; ImageLock = image;
        }
        [StructLayout(LayoutKind.Sequential)]
        struct BasicInformation { internal IntPtr Reserved1, Peb, Reserved2, Reserved3, Pid, Parent; }
        [DllImport("ntdll.dll")]
        static extern int NtQueryInformationProcess(IntPtr process, int informationClass, ref BasicInformation value, int size, out int returned);
        [DllImport("kernel32.dll")] static extern IntPtr GetCurrentProcess();
        [DllImport("kernel32.dll", SetLastError=true)]
        static extern SafeProcessHandle OpenProcess(uint access, bool inherit, int pid);
        [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)]
        static extern bool QueryFullProcessImageName(SafeProcessHandle handle, uint flags, StringBuilder path, ref uint size);
        [DllImport("kernel32.dll", SetLastError=true)]
        static extern bool GetProcessTimes(SafeProcessHandle handle, out long created, out long exited, out long kernel, out long user);
        [DllImport("kernel32.dll", SetLastError=true)]
        static extern bool GetExitCodeProcess(SafeProcessHandle handle, out uint code);

        /// <summary>
        /// Trusts the parent only if it is ElviviaApp.exe in the helper's own directory, still
        /// running, and its file matches the built-in SHA-256 digest.
        /// </summary>
        internal static TrustedParent OpenCurrent()
        {
            var basic = new BasicInformation();
            int returned;
            // Information class 0 queried on the current process; any nonzero status counts as
            // failure.
            if (NtQueryInformationProcess(GetCurrentProcess(), 0, ref basic,
                Marshal.SizeOf(typeof(BasicInformation)), out returned) != 0)
                throw new UnauthorizedAccessException("Cannot verify helper parent");
            long pidValue = basic.Parent.ToInt64();
            // The parent id arrives pointer-sized; limiting it to 1..int.MaxValue makes the later
            // int casts exact.
            if (pidValue <= 0 || pidValue > int.MaxValue) throw new UnauthorizedAccessException("Invalid helper parent");
            // 0x1000 is limited query access, which is enough for the image name, process times
            // and exit code.
            var parent = OpenProcess(0x1000, false, (int)pidValue);
            FileStream image = null;
            try
            {
                // 32768 characters allows extended-length paths; size carries the capacity in and
                // the written length out.
                var path = new StringBuilder(32768); uint size = (uint)path.Capacity;
                long created, exited;
                // A nonzero exit time means the parent has already terminated.
                if (parent.IsInvalid || !QueryFullProcessImageName(parent, 0, path, ref size) ||
                    !GetProcessTimes(parent, out created, out exited, out long _, out long _) || exited != 0)
                    throw new UnauthorizedAccessException("Parent unavailable");
                // Full paths are compared case-insensitively, so only ElviviaApp.exe in the
                // helper's base directory passes.
                string expected = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ElviviaApp.exe"));
                if (!string.Equals(Path.GetFullPath(path.ToString()), expected, StringComparison.OrdinalIgnoreCase))
                    throw new UnauthorizedAccessException("Start helpers from ELVIVIA");
                // Hold a read handle while the verified image may launch modules.
                image = new FileStream(expected, FileMode.Open, FileAccess.Read, FileShare.Read);
                // Compared against uppercase hex with dashes removed, the form that
                // BitConverter.ToString produces after the Replace.
                const string expectedDigest = "AE38D9E64E4F8609822CA52A831CF7438E7957922E720EFD9F85904F0D488315";
                using (var sha = SHA256.Create())
                {
                    string actual = BitConverter.ToString(sha.ComputeHash(image)).Replace("-", "");
                    if (actual != expectedDigest)
                        throw new UnauthorizedAccessException("Parent build mismatch");
                }
                var trusted = new TrustedParent(checked((int)pidValue), parent, created, image);
                // Checked again after hashing because the parent may exit while its file is being
                // read.
                if (!trusted.IsAlive()) throw new UnauthorizedAccessException("Parent exited");
                return trusted;
            }
            catch { if (image != null) image.Dispose(); parent.Dispose(); throw; }
        }
        /// <summary>
        /// True only if the handle is open, the creation time matches the recorded one, no exit
        /// time is set and the exit code is 259 (STILL_ACTIVE).
        /// </summary>
        public bool IsAlive()
        {
            long created, exited; uint code; long kernel, user;
            return !handle.IsClosed && !handle.IsInvalid &&
                GetProcessTimes(handle, out created, out exited, out kernel, out user) && created == this.created && exited == 0 &&
                GetExitCodeProcess(handle, out code) && code == 259;
        }
        public void Dispose() { ImageLock.Dispose(); handle.Dispose(); }
    }

    internal static class HelperGate
    {
        /// <summary>
        /// Null until Open succeeds, so Allowed is false and ParentPid is 0 before then.
        /// </summary>
        static HelperLifetime current;
        /// <summary>
        /// The lambda reads current at call time, so every Down checks the live lifetime.
        /// </summary>
        static readonly OwnedInputs inputs = new OwnedInputs(() => Allowed);
        internal static IDisposable Open()
        {
            var parent = TrustedParent.OpenCurrent();
            Elvivia.CloudLicense.CloudLicenseClient cloud = null;
            try
            {
                cloud = Elvivia.CloudLicense.CloudLicenseClient.Create(Elvivia.CloudIntegration.CloudBuildConfiguration.Create());
                // Gives the first refresh 25 seconds. InitializeAsync returns false without a
                // request when no session is saved, so a helper with no stored session is refused.
                using (var setup = new CancellationTokenSource(TimeSpan.FromSeconds(25)))
                if (!cloud.InitializeAsync(setup.Token).GetAwaiter().GetResult() || !cloud.AllowsFeatures || !parent.IsAlive())
                    throw new UnauthorizedAccessException("Cloud authorization required");
                // ReleaseAll is the cleanup, so stopping or disposing the lifetime releases every
                // held input.
                current = new HelperLifetime(parent, cloud, inputs.ReleaseAll);
                return current;
            }
            catch { if (cloud != null) cloud.Dispose(); parent.Dispose(); throw; }
        }
        internal static bool Allowed { get { return current != null && current.Allowed; } }
        internal static int ParentPid { get { return current == null ? 0 : current.ParentPid; } }
        internal static void Require()
        {
            if (!Allowed) throw new UnauthorizedAccessException("雲端授權已停止，輔助模組不再執行。");
        }
        internal static void InputDown(int id, Action down, Action up) { inputs.Down(id, down, up); }
        internal static void InputUp(int id) { inputs.Up(id); }
        internal static void ReleaseInputs() { inputs.ReleaseAll(); }
    }

    /// <summary>
    /// Stops at the first failed parent or lease check. After a stop it repeats cleanup on every
    /// tick and exits the process once 2 seconds have passed.
    /// </summary>
    internal sealed class HelperLifetime : IDisposable
    {
        readonly IParentLifetime parent;
        readonly Elvivia.CloudLicense.CloudLicenseClient client;
        readonly Action cleanup;
        readonly Timer monitor;
        /// <summary>
        /// 0 until Dispose sets it to 1 through Interlocked.Exchange.
        /// </summary>
        int disposed;
        internal int ParentPid { get { return parent.Pid; } }
        readonly Stopwatch elapsed = Stopwatch.StartNew();
        /// <summary>
        /// -1 while running; otherwise the stopwatch milliseconds at the first failure. It is never
        /// reset, so Allowed stays false after a stop.
        /// </summary>
        long stoppedAt = -1;
        internal HelperLifetime(IParentLifetime parent, Elvivia.CloudLicense.CloudLicenseClient client, Action cleanup)
        {
            this.parent = parent; this.client = client; this.cleanup = cleanup;
            // First tick after 100 ms, then every 100 ms.
            monitor = new Timer(_ => Tick(), null, 100, 100);
        }
        internal bool Allowed
        {
            get
            {
                if (Volatile.Read(ref disposed) != 0 || Interlocked.Read(ref stoppedAt) >= 0) return false;
                bool valid;
                // An exception from either check counts as a failed check.
                try { valid = parent.IsAlive() && client.AllowsFeatures; } catch { valid = false; }
                if (!valid) Stop();
                return valid;
            }
        }
        void Stop()
        {
            // CompareExchange lets only the first failing caller record the time and run cleanup.
            if (Interlocked.CompareExchange(ref stoppedAt, elapsed.ElapsedMilliseconds, -1) == -1) cleanup();
        }
        void Tick()
        {
            try
            {
                // Reading Allowed both detects a failure and records the stop.
                if (Volatile.Read(ref disposed) != 0 || Allowed) return;
                cleanup();
                // Example: a stop at 5000 ms runs cleanup on each tick and exits on the first tick
                // at 7000 ms or later, unless Dispose ran first.
                if (elapsed.ElapsedMilliseconds - Interlocked.Read(ref stoppedAt) >= 2000 &&
                    Volatile.Read(ref disposed) == 0) Environment.Exit(78);
            }
            catch { try { cleanup(); } catch {} Environment.Exit(78); }
        }
        public void Dispose()
        {
            // Only the first Dispose proceeds. It stops the timer, releases inputs, then disposes
            // the client and the parent.
            if (Interlocked.Exchange(ref disposed, 1) != 0) return;
            monitor.Dispose(); cleanup(); client.Dispose(); parent.Dispose();
        }
    }

    internal sealed class OwnedInputs
    {
        readonly object gate = new object();
        /// <summary>
        /// Maps input id to the action that releases it.
        /// </summary>
        readonly Dictionary<int, Action> held = new Dictionary<int, Action>();
        readonly Func<bool> allowed;
        internal OwnedInputs(Func<bool> allowed) { this.allowed = allowed; }
        internal void Down(int id, Action down, Action up)
        {
            lock (gate)
            {
                if (!allowed()) throw new UnauthorizedAccessException("Input authorization expired");
                // A second Down for an id that is already held is ignored; down does not run
                // again.
                if (held.ContainsKey(id)) return;
                held.Add(id, up);
                // If down throws, the entry is removed and up is attempted before the exception is
                // rethrown.
                try { down(); } catch { held.Remove(id); try { up(); } catch { } throw; }
            }
        }
        internal void Up(int id)
        {
            // Ids that are not held are ignored. The entry is removed before up runs, so a
            // throwing up still leaves the id released.
            lock (gate) { Action up; if (!held.TryGetValue(id, out up)) return; held.Remove(id); up(); }
        }
        internal void ReleaseAll()
        {
            lock (gate)
            {
                // Takes a copy, then clears the map. Each action runs once and its exceptions are
                // swallowed, so one failure does not skip the rest. Down and Up wait on the same
                // lock.
                var actions = new List<Action>(held.Values); held.Clear();
                foreach (var action in actions) { try { action(); } catch { } }
            }
        }
    }
}
