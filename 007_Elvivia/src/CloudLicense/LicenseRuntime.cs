/*
 * Supplies the Windows pieces of the license runtime: a Stopwatch-based clock, a device id built
 * by hashing the SMBIOS UUID and the Windows MachineGuid with SHA-256, and a DPAPI-protected file
 * that stores a device id and session token. ProtectedLicenseStore fetches the device id once,
 * caches it, and ties every load and save to it. A stored identity from another device is replaced
 * by one marked RequiresReactivation, and saves for any other device are refused. Hardware read
 * failures surface as HWID_UNAVAILABLE, and unreadable store files as LOCAL_IDENTITY_INVALID.
 */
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
        /// The stopwatch starts when the clock is constructed, so Seconds counts elapsed time from
        /// then and does not follow wall-clock changes.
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
        /// ExecutionAndPublication reads the hardware at most once per provider even with
        /// concurrent callers; if the factory throws, Lazy caches that exception and rethrows it on
        /// later calls.
        /// </summary>
        private readonly Lazy<string> value = new Lazy<string>(
            () => ReadBounded(ReadHardware, TimeSpan.FromSeconds(4)),
            LazyThreadSafetyMode.ExecutionAndPublication);

        public string GetDeviceId()
        {
            return value.Value;
        }

        /// <summary>
        /// Runs read on the thread pool and waits up to deadline; a timeout and any exception from
        /// read (which arrives wrapped) both become the same HWID_UNAVAILABLE exception.
        /// </summary>
        internal static string ReadBounded(Func<string> read, TimeSpan deadline)
        {
            Task<string> task = Task.Run(read);
            try
            {
                if (!task.Wait(deadline)) throw Unavailable();
                return task.GetAwaiter().GetResult();
            }
            catch
            {
                throw Unavailable();
            }
        }

        private static string ReadHardware()
        {
            string smbios = "";
            // The 2-second WMI timeout sits inside the 4-second outer deadline set in the Lazy
            // factory.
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
                        // When several rows are returned they must all carry the same UUID; if no
                        // rows come back, smbios stays empty and Compute throws when normalizing
                        // it.
                        if (smbios != "" && smbios != candidate) throw Unavailable();
                        smbios = candidate;
                    }
            // Registry64 makes a 32-bit process read the 64-bit key. A missing key or value yields
            // null, which NormalizeGuid rejects.
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", false))
                return Compute(smbios, key?.GetValue("MachineGuid") as string);
        }

        internal static string Compute(string hardwareUuid, string machineGuid)
        {
            // Both GUIDs are normalized to lowercase "D" form behind a versioned prefix, and the
            // SHA-256 hash becomes 64 lowercase hex characters, the exact shape CurrentDevice
            // checks for.
            string canonical = "ELVIVIA-HWID-v1\nSMBIOS=" +
                NormalizeGuid(hardwareUuid) + "\nWINDOWS=" + NormalizeGuid(machineGuid);
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(canonical)))
                    .Replace("-", "").ToLowerInvariant();
        }

        private static string NormalizeGuid(string raw)
        {
            Guid guid;
            // Rejects text that does not parse, the empty GUID and the all-F GUID.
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
        /// <summary>
        /// Extra DPAPI entropy; data protected with it can be unprotected only when the same bytes
        /// are supplied.
        /// </summary>
        private static readonly byte[] Entropy =
            Encoding.UTF8.GetBytes("ELVIVIA.CloudLicense.Store.v1");
        private readonly string path;
        private readonly IDeviceIdentityProvider deviceIdentity;
        /// <summary>
        /// Filled on the first successful CurrentDevice call, which Load and Save make while
        /// holding gate.
        /// </summary>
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
            if (currentDevice != null) return currentDevice;
            string value = deviceIdentity.GetDeviceId();
            if (!System.Text.RegularExpressions.Regex.IsMatch(value, "\\A[a-f0-9]{64}\\z"))
                throw new LicenseValidationException("HWID_UNAVAILABLE", "本機硬體識別無法驗證，授權未啟用。");
            return currentDevice = value;
        }

        public SavedIdentity Load()
        {
            lock (gate)
            {
                string device = CurrentDevice();
                // On first run the file is created holding the current device and an empty session
                // token.
                if (!File.Exists(path))
                {
                    SavedIdentity fresh = new SavedIdentity { DeviceId = device };
                    Save(fresh);
                    return fresh;
                }
                byte[] plain = null;
                try
                {
                    byte[] protectedBytes = File.ReadAllBytes(path);
                    // Files larger than 16384 bytes are rejected before decryption.
                    if (protectedBytes.Length > 16384) throw new InvalidDataException();
                    plain = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
                    // The strict UTF8Encoding throws on invalid bytes, and that
                    // ArgumentException-derived error is caught below.
                    Dictionary<string, object> value = Codec.ReadObject(new UTF8Encoding(false, true).GetString(plain));
                    SavedIdentity identity = new SavedIdentity
                    {
                        DeviceId = Codec.String(value, "deviceId"),
                        SessionToken = Codec.String(value, "sessionToken")
                    };
                    // An empty session token is allowed; any other token must pass
                    // Codec.IsSession.
                    if (!Codec.IsDeviceId(identity.DeviceId) ||
                        (identity.SessionToken != "" && !Codec.IsSession(identity.SessionToken)))
                        throw new InvalidDataException();
                    // A file written for another device is overwritten with the current device and
                    // no session token. RequiresReactivation is not stored in the file, so a later
                    // Load returns this identity without the flag.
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
                    // The decrypted bytes are zeroed whether or not parsing succeeded.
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
                // Refuses to write an identity whose device differs from this machine's.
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
                // The data is written to a uniquely named temp file in the same folder and then
                // swapped in, so the target is replaced only after the new encrypted content is
                // fully written.
                string temp = Path.Combine(folder, ".identity-" + Guid.NewGuid().ToString("N") + ".tmp");
                try
                {
                    File.WriteAllBytes(temp, ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser));
                    if (File.Exists(path)) File.Replace(temp, path, null);
                    else File.Move(temp, path);
                }
                finally
                {
                    Array.Clear(plain, 0, plain.Length);
                    // Removes the temp file if Replace or Move did not consume it, for example
                    // after a failure.
                    if (File.Exists(temp)) File.Delete(temp);
                }
            }
        }
    }

    /// <summary>
    /// Holds the fields of one service reply; the string fields default to empty rather than null.
    /// </summary>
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
}
