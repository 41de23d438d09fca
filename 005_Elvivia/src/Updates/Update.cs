/*
 * Checks a signed update manifest and then swaps the running executable for a newer build through
 * a helper process, rolling back if the new build does not confirm its startup.
 * UpdateManifest.Verify checks an outer JSON envelope, verifies a 3072-bit RSA SHA-256 signature
 * over its payload, and only then parses and checks the payload fields. When the program is
 * launched with HelperSwitch, Apply reads job.json from its jobs/<token> folder and checks hashes.
 * It signals the parent through a named event, waits for the parent to exit, replaces the target
 * while keeping a backup, and starts the new build. The new process calls
 * AcknowledgeHealthyStartup, which writes the healthy.json file that Apply polls for. All state
 * passes through files under a folder in LocalApplicationData that is keyed by the target path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace Elvivia.Updates
{
    internal sealed class UpdateManifest
    {
        /// <summary>
        /// 25 × 1024 × 1024 = 26,214,400 bytes, the upper bound Verify accepts for Size.
        /// </summary>
        internal const long MaximumPackageBytes = 25L * 1024 * 1024;
        internal int Sequence;
        internal string Version;
        internal string Sha256;
        internal string AssetPath;
        internal long Size;
        internal DateTime PublishedUtc;
        internal DateTime ExpiresUtc;
        /// <summary>
        /// The raw signed text exactly as it was received, not a re-serialization of the fields.
        /// </summary>
        internal string Envelope;

        /// <summary>
        /// The steps run in a fixed order: size cap, outer keys, signature check, then payload
        /// parsing, so payload JSON is never parsed before its signature verifies. Any failure
        /// throws, and no partial manifest is returned.
        /// </summary>
        internal static UpdateManifest Verify(string envelope, string publicKeyXml, DateTime now)
        {
            // A null check is needed here because Object would dereference the string; 64 KiB is
            // also the parse limit on the next line.
            if (envelope == null || envelope.Length > 64 * 1024) { throw new InvalidDataException("更新清單過大。"); }
            var outer = Object(envelope, 64 * 1024);
            ExactKeys(outer, "schema", "payload", "signature");
            if (Number(outer, "schema") != 1) { throw new InvalidDataException("更新清單版本不支援。"); }
            // Convert.FromBase64String throws FormatException on malformed base64, so callers can
            // see that type as well as InvalidDataException.
            var payload = Convert.FromBase64String(Text(outer, "payload", 32 * 1024));
            var signature = Convert.FromBase64String(Text(outer, "signature", 1024));
            // 384 bytes is 3072 bits divided by 8, the only signature length a 3072-bit RSA key
            // can produce.
            if (payload.Length > 16 * 1024 || signature.Length != 384) { throw new InvalidDataException("更新簽章格式不符。"); }
            using (var key = new RSACryptoServiceProvider())
            {
                // The public key is imported into a temporary container and is not kept in the key
                // store after disposal.
                key.PersistKeyInCsp = false;
                key.FromXmlString(publicKeyXml);
                // VerifyData with a hash OID hashes the payload with SHA-256 and checks a PKCS#1
                // v1.5 signature. Any key whose size is not 3072 bits is refused even if the
                // signature would verify.
                if (key.KeySize != 3072 || !key.VerifyData(
                    payload,
                    CryptoConfig.MapNameToOID("SHA256"),
                    signature))
                { throw new CryptographicException("更新來源簽章驗證失敗。"); }
            }
            // The strict decoder throws on invalid UTF-8 bytes instead of substituting replacement
            // characters.
            var data = Object(new UTF8Encoding(false, true).GetString(payload), 16 * 1024);
            // Exactly these twelve keys must be present, so a payload with an extra or a missing
            // field is rejected.
            ExactKeys(data, "schema", "product", "channel", "platform", "sequence", "version",
                "minUpdater", "publishedUtc", "expiresUtc", "assetPath", "size", "sha256");
            if (Number(data, "schema") != 1 || Text(data, "product", 16) != "ELVIVIA" ||
                Text(data, "channel", 16) != "stable" || Text(data, "platform", 16) != "win-x64" ||
                Number(data, "minUpdater") != 1)
            { throw new InvalidDataException("更新產品或通道不相符。"); }
            long sequence = Number(data, "sequence");
            long size = Number(data, "size");
            string version = Text(data, "version", 64);
            string hash = Text(data, "sha256", 64);
            string asset = Text(data, "assetPath", 160);
            // The sequence must fit in an int for the cast at the end. The hash must be 64
            // lowercase hex characters. The version must look like "1.2.3" or "1.2.3-rc.1".
            if (sequence < 1 || sequence > int.MaxValue || size < 1 || size > MaximumPackageBytes ||
                !System.Text.RegularExpressions.Regex.IsMatch(hash, "^[0-9a-f]{64}$") ||
                !System.Text.RegularExpressions.Regex.IsMatch(version, @"^[0-9]{1,4}\.[0-9]{1,4}\.[0-9]{1,4}(?:-[a-z0-9.-]{1,32})?$"))
            { throw new InvalidDataException("更新版本、大小或校驗碼無效。"); }
            // The asset path is fully determined by signed values: sequence 7 with hash h must be
            // exactly "/updates/releases/7/h.exe".
            string expectedAsset = "/updates/releases/" + sequence.ToString(CultureInfo.InvariantCulture) + "/" + hash + ".exe";
            if (asset != expectedAsset) { throw new InvalidDataException("拒絕非固定來源的更新路徑。"); }
            DateTime published = Utc(Text(data, "publishedUtc", 32));
            DateTime expires = Utc(Text(data, "expiresUtc", 32));
            now = now.ToUniversalTime();
            // Publication may be up to one day after now. Expiry must be in the future, later than
            // publication, and within 730 days of it. For example, a manifest published 800 days
            // before its expiry fails.
            if (published > now.AddDays(1) || expires <= now || expires <= published || expires > published.AddDays(730))
            { throw new InvalidDataException("更新清單已過期或時間無效。"); }
            return new UpdateManifest
            {
                Sequence = (int)sequence, Version = version, Sha256 = hash, AssetPath = asset,
                Size = size, PublishedUtc = published, ExpiresUtc = expires, Envelope = envelope
            };
        }

        /// <summary>
        /// JavaScriptSerializer turns a JSON object into Dictionary&lt;string, object&gt;. Any
        /// other top-level value, such as an array or a string, fails the cast and throws.
        /// MaxJsonLength and RecursionLimit bound the size and the nesting depth.
        /// </summary>
        internal static Dictionary<string, object> Object(string json, int limit)
        {
            if (json.Length > limit) { throw new InvalidDataException("資料過大。"); }
            var serializer = new JavaScriptSerializer();
            serializer.MaxJsonLength = limit;
            serializer.RecursionLimit = 6;
            return serializer.DeserializeObject(json) as Dictionary<string, object> ?? throw new InvalidDataException("資料格式無效。");
        }
        /// <summary>
        /// Accepts only a non-empty string of at most limit characters. Numbers, null and nested
        /// objects under the key are rejected.
        /// </summary>
        internal static string Text(Dictionary<string, object> data, string key, int limit)
        {
            if (!data.TryGetValue(key, out object value) || !(value is string text) || text.Length == 0 || text.Length > limit)
            { throw new InvalidDataException("資料欄位無效：" + key); }
            return text;
        }
        /// <summary>
        /// Only int or long values pass, so fractional or other numeric kinds are rejected. Either
        /// kind is widened to long.
        /// </summary>
        internal static long Number(Dictionary<string, object> data, string key)
        {
            object value; if (!data.TryGetValue(key, out value) || !(value is int || value is long)) { throw new InvalidDataException("資料數值無效：" + key); }
            return Convert.ToInt64(value, CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// A matching count plus presence of every key means the dictionary has no extra fields and
        /// no missing ones.
        /// </summary>
        internal static void ExactKeys(Dictionary<string, object> data, params string[] keys)
        {
            if (data.Count != keys.Length) { throw new InvalidDataException("資料欄位不符。"); }
            foreach (var key in keys) { if (!data.ContainsKey(key)) { throw new InvalidDataException("資料欄位遺失。"); } }
        }
        /// <summary>
        /// The format requires a literal T and Z. The style flags make the parsed value a UTC
        /// DateTime, so it compares directly with the UTC now in Verify.
        /// </summary>
        static DateTime Utc(string text)
        {
            DateTime value;
            if (!DateTime.TryParseExact(text, "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out value))
            { throw new InvalidDataException("日期格式無效。"); }
            return value;
        }
        /// <summary>
        /// Returns lowercase hex so the result compares with string equality against Sha256 values
        /// that Verify accepted.
        /// </summary>
        internal static string HashFile(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var sha = SHA256.Create()) { return Hex(sha.ComputeHash(stream)); }
        }
        /// <summary>
        /// BitConverter gives "AB-CD"; removing the dashes and lowercasing yields "abcd".
        /// </summary>
        internal static string Hex(byte[] bytes) { return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant(); }
        internal static string Serialize(object value) { return new JavaScriptSerializer().Serialize(value); }
    }

    internal static class Updater
    {
        /// <summary>
        /// When this is the first command-line argument, the process runs as the update helper
        /// instead of the normal program.
        /// </summary>
        internal const string HelperSwitch = "--elvivia-apply-update";
        /// <summary>
        /// In helper mode this is apply.exe inside the job folder, which Apply depends on.
        /// </summary>
        internal static string Executable { get { return Path.GetFullPath(System.Reflection.Assembly.GetExecutingAssembly().Location); } }

        internal static bool RunStartupGate()
        {
            using (var form = new UpdateGateForm()) { return form.ShowDialog() == DialogResult.OK; }
        }
        /// <summary>
        /// With redirects disabled, a redirect response reaches the caller as-is and is not
        /// followed to another location.
        /// </summary>
        internal static HttpClientHandler CreateTransport() { return new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }; }
        /// <summary>
        /// Returns true when the manifest describes this very build, after checking the on-disk
        /// size and hash. Returns false when the manifest is newer. Throws when the manifest is
        /// older or inconsistent. Versions are compared only on their numeric prefix: for manifest
        /// "1.3.0" against current "1.2.9", the result is false and an update is available. For
        /// "1.2.3-b" against "1.2.3" at a higher sequence, it throws because 1.2.3 is not greater.
        /// </summary>
        internal static bool IsCurrentRelease(UpdateManifest manifest, string target, int sequence, string version)
        {
            if (manifest.Sequence < sequence) { throw new InvalidDataException("正式發布清單尚未更新至此程式版本，請稍後重試。"); }
            if (manifest.Sequence == sequence)
            {
                if (manifest.Version != version || new FileInfo(target).Length != manifest.Size ||
                    UpdateManifest.HashFile(target) != manifest.Sha256)
                { throw new CryptographicException("目前程式與正式發布版本不符，請使用正式下載檔。"); }
                return true;
            }
            if (new Version(manifest.Version.Split('-')[0]) <= new Version(version.Split('-')[0]))
            { throw new InvalidDataException("更新版本未高於目前版本。"); }
            return false;
        }

        /// <summary>
        /// Returning false means normal startup should continue. Otherwise exitCode is 2 for
        /// malformed helper arguments, 1 when Apply throws, or Apply's own result.
        /// </summary>
        internal static bool TryHandleHelper(string[] args, out int exitCode)
        {
            exitCode = 0;
            if (args.Length == 0 || args[0] != HelperSwitch) { return false; }
            if (args.Length != 2 || !Token(args[1])) { exitCode = 2; return true; }
            try { exitCode = Apply(args[1]); }
            catch (Exception ex)
            {
                Log("更新未套用：" + ex.Message);
                exitCode = 1;
                MessageBox.Show("更新未完成，原程式或備份仍保留。\r\n" + ex.Message +
                    "\r\n請關閉此視窗後重新啟動；若仍失敗，請聯絡維護者。",
                    "ELVIVIA 更新", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            return true;
        }

        /// <summary>
        /// Runs in the newly launched build. If a pending marker names this executable and its job
        /// manifest matches this build's sequence and file hash, it runs the callback and then
        /// writes healthy.json with this process id. Apply polls for that file. Errors raised
        /// before the match are logged and swallowed, because such a start is not part of an
        /// update. After the match they are rethrown, so no healthy.json is written and Apply rolls
        /// back.
        /// </summary>
        internal static void AcknowledgeHealthyStartup(Action validateEmbeddedPayload)
        {
            bool healthCommitted = false;
            try
            {
                string target = Executable;
                string store = InstallRoot(target);
                string pending = Path.Combine(store, "pending-health.json");
                if (!File.Exists(pending)) { return; }
                var data = ReadObject(pending, 2048);
                string token = UpdateManifest.Text(data, "token", 32);
                if (!Token(token)) { return; }
                string job = Job(store, token);
                var manifest = ReadManifest(job);
                if (manifest.Sequence != UpdateGateForm.Sequence || !EqualPath(target, UpdateManifest.Text(data, "target", 1024)) ||
                    UpdateManifest.HashFile(target) != manifest.Sha256) { return; }
                healthCommitted = true;
                if (validateEmbeddedPayload == null) { throw new ArgumentNullException("validateEmbeddedPayload"); }
                validateEmbeddedPayload();
                WriteAtomic(Path.Combine(job, "healthy.json"), UpdateManifest.Serialize(
                    new { token, pid = Process.GetCurrentProcess().Id, sha256 = manifest.Sha256 }));
            }
            catch (Exception ex)
            { Log("更新啟動確認略過：" + ex.Message); if (healthCommitted) { throw; } }
        }

        /// <summary>
        /// The folder key is the first 32 hex characters of SHA-256 over the uppercased full path.
        /// Paths that differ only in case therefore share a folder, while each distinct target gets
        /// its own.
        /// </summary>
        internal static string InstallRoot(string target)
        {
            target = FullLocalExecutable(target);
            string key;
            using (var sha = SHA256.Create()) { key = UpdateManifest.Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(target.ToUpperInvariant()))).Substring(0, 32); }
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ELVIVIA", "Updates", key);
        }
        /// <summary>
        /// Rejects UNC paths, quotes and line breaks, relative paths, non-.exe names, and any colon
        /// after the drive letter. For example, "C:\app\x.exe" passes because its only colon is at
        /// index 1.
        /// </summary>
        internal static string FullLocalExecutable(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || path.Length > 1000 || path.IndexOfAny(new[] { '"', '\r', '\n', '\0' }) >= 0 ||
                path.StartsWith("\\\\", StringComparison.Ordinal) || path.IndexOf(':', 2) >= 0 ||
                !Path.IsPathRooted(path) || !path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            { throw new InvalidDataException("更新目標必須是本機程式檔。"); }
            string full = Path.GetFullPath(path);
            RejectReparseAncestors(full);
            return full;
        }
        /// <summary>
        /// Walks from the path up to the root and checks each component that exists for the
        /// ReparsePoint attribute. Components that do not exist yet are skipped. GetDirectoryName
        /// returns null at the root, which ends the loop.
        /// </summary>
        internal static void RejectReparseAncestors(string path)
        {
            for (string cursor = Path.GetFullPath(path); !string.IsNullOrEmpty(cursor); cursor = Path.GetDirectoryName(cursor))
            {
                if ((File.Exists(cursor) || Directory.Exists(cursor)) &&
                    (File.GetAttributes(cursor) & FileAttributes.ReparsePoint) != 0)
                { throw new InvalidDataException("更新路徑含重新導向連結。"); }
            }
        }
        internal static bool EqualPath(string a, string b) { return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// Exactly 32 lowercase hex characters; null is treated as empty and fails.
        /// </summary>
        internal static bool Token(string value) { return System.Text.RegularExpressions.Regex.IsMatch(value ?? "", "^[0-9a-f]{32}$"); }
        internal static string Job(string root, string token)
        {
            if (!Token(token)) { throw new InvalidDataException("更新工作代碼無效。"); }
            string path = Path.Combine(root, "jobs", token);
            RejectReparseAncestors(path);
            return path;
        }
        /// <summary>
        /// The path is checked again after creation because the directory may not have existed for
        /// the first check. The ACL makes the current user the owner, drops inherited rules, and
        /// grants that user full control inherited by child files and folders.
        /// </summary>
        internal static void PrivateDirectory(string path)
        {
            RejectReparseAncestors(path);
            Directory.CreateDirectory(path);
            RejectReparseAncestors(path);
            var owner = System.Security.Principal.WindowsIdentity.GetCurrent().User ?? throw new InvalidOperationException("無法確認本機使用者。");
            var security = new DirectorySecurity();
            security.SetOwner(owner); security.SetAccessRuleProtection(true, false);
            security.AddAccessRule(new FileSystemAccessRule(owner, FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
            Directory.SetAccessControl(path, security);
        }
        /// <summary>
        /// The limit is compared with the file length in bytes and then passed to Object as a
        /// character limit.
        /// </summary>
        internal static Dictionary<string, object> ReadObject(string path, int limit)
        {
            RejectReparseAncestors(path);
            if (new FileInfo(path).Length > limit) { throw new InvalidDataException("更新狀態資料過大。"); }
            return UpdateManifest.Object(File.ReadAllText(path, new UTF8Encoding(false, true)), limit);
        }
        /// <summary>
        /// The manifest is re-verified against the embedded public key at the current UTC time, so
        /// a job whose manifest has since expired fails here.
        /// </summary>
        internal static UpdateManifest ReadManifest(string job)
        {
            string path = Path.Combine(job, "manifest.json");
            RejectReparseAncestors(path);
            if (new FileInfo(path).Length > 65536) { throw new InvalidDataException("更新清單過大。"); }
            return UpdateManifest.Verify(File.ReadAllText(path, new UTF8Encoding(false, true)),
                "<RSAKeyValue><Modulus>1Cm63V3CNgWDrmOUId0/rZbtLq6KI5nBlVqfOl67VKb8oVe+hBglzEczZMlD62soGMywP/ZkkvX7AQJGRP+0abIsnAgysh3p8KHpEoyYrkZn+N1WF0LGlmmxZ4TSwVOMknPnGNre+Ij0ZQM3wUYQstOxZIrqTxoCgD+tTafJwVHCwrKwXbvUk8BFcHUxRK/ZpJXPzhCnUMkTKkVJnMu8GIHJkn6pTBH7i4c8WrTrJyN/jdmbppCN7ATC9jlOAojpfiUqylEnCSKyhtEcT3y+hBceb5N61LKXJ8s1EkzPXJ6UoxR22Ntey1CJ4f5x0cVn0NjqPsfz8ipxYjlH7nfP3b3sB64fUis+g8vUz7OoO+yVgIMc6W9Zk1Yd26fpLqucwgj9qJ/WQe/+k/GzKCLwJjXNPAQQi45SDWzWIdOXc+604P1nQ8mOyqY/wJTHDH2mhOpdG5FVcolvm+XP/J1SJ6313L5iw39P6EeY0MXGB9RMoS88RoH6EsObsPjOxySJ</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>",
                DateTime.UtcNow);
        }
        /// <summary>
        /// Writes to a unique sibling temp file and flushes it to disk before swapping it in, so
        /// readers see either the old content or the new content in full. Replace is used when the
        /// file exists and Move when it does not.
        /// </summary>
        internal static void WriteAtomic(string path, string value)
        {
            RejectReparseAncestors(path);
            string temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            { var bytes = new UTF8Encoding(false).GetBytes(value); stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
            if (File.Exists(path)) { File.Replace(temp, path, null); }
            else { File.Move(temp, path); }
        }
        /// <summary>
        /// The executable path passes FullLocalExecutable's checks, and the process runs from the
        /// executable's folder. The caller owns the returned Process and must dispose it.
        /// </summary>
        internal static Process Start(string executable, string arguments, bool hidden = false)
        {
            var info = new ProcessStartInfo(FullLocalExecutable(executable), arguments)
            {
                WorkingDirectory = Path.GetDirectoryName(executable), UseShellExecute = false, CreateNoWindow = hidden,
                WindowStyle = hidden ? ProcessWindowStyle.Hidden : ProcessWindowStyle.Normal
            };
            return Process.Start(info) ?? throw new IOException("更新程序無法啟動。");
        }
        /// <summary>
        /// Size and hash must match the signed manifest, and the file must begin with the "MZ"
        /// executable header.
        /// </summary>
        internal static void VerifyPackage(string path, UpdateManifest manifest)
        {
            RejectReparseAncestors(path);
            if (new FileInfo(path).Length != manifest.Size || UpdateManifest.HashFile(path) != manifest.Sha256)
            { throw new CryptographicException("下載更新檔的完整性校驗失敗。"); }
            using (var stream = File.OpenRead(path)) { if (stream.ReadByte() != 'M' || stream.ReadByte() != 'Z') { throw new InvalidDataException("更新檔不是 Windows 程式。"); } }
        }
        /// <summary>
        /// Logging is best effort and swallows every exception. The log is emptied once it exceeds
        /// 256 KiB. Line breaks in the text become spaces so each entry stays on one line.
        /// </summary>
        internal static void Log(string text)
        {
            try
            {
                string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ELVIVIA", "Updates");
                Directory.CreateDirectory(directory);
                RejectReparseAncestors(directory);
                string log = Path.Combine(directory, "update.log");
                RejectReparseAncestors(log);
                if (File.Exists(log) && new FileInfo(log).Length > 256 * 1024) { File.WriteAllText(log, ""); }
                File.AppendAllText(log, DateTime.UtcNow.ToString("s", CultureInfo.InvariantCulture) + "Z " + text.Replace('\r', ' ').Replace('\n', ' ') + Environment.NewLine);
            }
            catch { }
        }
        /// <summary>
        /// Performs the swap from the helper process. Every check that runs before the replacement
        /// throws without touching the target. After the replacement, any failure kills the new
        /// process, restores the backup and relaunches the original.
        /// </summary>
        static int Apply(string token)
        {
            string self = Executable;
            string jobDirectory = Path.GetDirectoryName(self);
            // The helper must run as apply.exe inside a jobs folder named after its own token; the
            // check below then requires that folder to be the job path derived from the recorded
            // target.
            if (!string.Equals(Path.GetFileName(self), "apply.exe", StringComparison.OrdinalIgnoreCase) ||
                Path.GetFileName(jobDirectory) != token)
            { throw new InvalidDataException("更新程序位置無效。"); }
            // job.json supplies the target path, the parent's pid and start ticks, and the hash of
            // the original executable.
            var oldJob = ReadObject(Path.Combine(jobDirectory, "job.json"), 4096);
            string originalTarget = FullLocalExecutable(UpdateManifest.Text(oldJob, "target", 1024));
            string verifiedRoot = InstallRoot(originalTarget);
            // Ties this helper to the target: the job folder must be exactly jobs/<token> under
            // that target's install root.
            if (!EqualPath(jobDirectory, Job(verifiedRoot, token))) { throw new InvalidDataException("更新工作不屬於此程式。"); }
            // The checked cast throws OverflowException for a pid beyond int range.
            int parentPid = checked((int)UpdateManifest.Number(oldJob, "parentPid"));
            long parentTicks = UpdateManifest.Number(oldJob, "parentStartUtcTicks");
            string originalHash = UpdateManifest.Text(oldJob, "oldSha256", 64);
            // The helper must be a byte-identical copy of the original, and the target must still
            // match the recorded hash.
            if (originalHash != UpdateManifest.HashFile(self) || originalHash != UpdateManifest.HashFile(originalTarget))
            { throw new CryptographicException("原程式校驗不符。"); }
            var manifest = ReadManifest(jobDirectory);
            // Only a strictly higher sequence than this build's is applied.
            if (manifest.Sequence <= UpdateGateForm.Sequence) { throw new InvalidDataException("拒絕降版更新。"); }
            string stagingSource = Path.Combine(jobDirectory, "package.exe");
            VerifyPackage(stagingSource, manifest);
            // The parent is identified by its pid plus its start time, and its main module must be
            // the target path.
            using (var parent = Process.GetProcessById(parentPid))
            {
                DateTime parentStart = parent.StartTime.ToUniversalTime();
                if (parentStart.Ticks != parentTicks || parent.MainModule == null || !EqualPath(parent.MainModule.FileName, originalTarget))
                { throw new InvalidDataException("更新父程序不相符。"); }
                // OpenExisting throws if the parent has not created the event. Setting it tells
                // the parent to exit, and the wait below allows 120,000 ms.
                using (var ready = EventWaitHandle.OpenExisting(@"Local\ELVIVIA.UpdateReady." + token)) { ready.Set(); }
                if (!parent.WaitForExit(120000)) { throw new IOException("原程式尚未關閉，保留現有版本。"); }
            }
            RejectReparseAncestors(originalTarget);
            // The target is hashed again after the parent exits, so a file changed in the meantime
            // is not overwritten.
            if (UpdateManifest.HashFile(originalTarget) != originalHash) { throw new CryptographicException("原程式在更新期間發生變更。"); }
            FileAttributes attributes = File.GetAttributes(originalTarget);
            string directoryPath = Path.GetDirectoryName(originalTarget);
            // The stage, backup and failed files are siblings of the target, named with the token.
            // If any of them already exists, the update aborts before anything is overwritten.
            string staging = Path.Combine(directoryPath, ".elvivia-stage-" + token + ".exe");
            string backup = Path.Combine(directoryPath, ".elvivia-backup-" + token + ".exe");
            string failed = Path.Combine(directoryPath, ".elvivia-failed-" + token + ".exe");
            if (File.Exists(staging) || File.Exists(backup) || File.Exists(failed)) { throw new IOException("更新暫存檔已存在。"); }
            // The package is copied next to the target so that File.Replace works within one
            // folder. The copy is verified again after it lands.
            File.Copy(stagingSource, staging, false);
            VerifyPackage(staging, manifest);
            // Written before the swap so the new build finds the marker on its first start.
            WriteAtomic(Path.Combine(verifiedRoot, "pending-health.json"), UpdateManifest.Serialize(
                new { token, target = originalTarget }));
            bool replaced = false;
            Process child = null;
            try
            {
                // The staged file becomes the target and the original moves to the backup name in
                // one call.
                File.Replace(staging, originalTarget, backup, false);
                replaced = true;
                File.SetAttributes(originalTarget, attributes);
                if (UpdateManifest.HashFile(backup) != originalHash) { throw new CryptographicException("備份版本校驗失敗。"); }
                File.SetAttributes(backup, File.GetAttributes(backup) | FileAttributes.Hidden);
                VerifyPackage(originalTarget, manifest);
                child = Start(originalTarget, "");
                bool healthy = false;
                // Polls up to 450 × 100 ms, about 45 seconds. It stops early on a matching
                // healthy.json or when the new process exits.
                for (int i = 0; i < 450; i++)
                {
                    string healthPath = Path.Combine(jobDirectory, "healthy.json");
                    if (File.Exists(healthPath))
                    {
                        var health = ReadObject(healthPath, 2048);
                        // The token, the pid of this exact child and the manifest hash must all
                        // match; a stale or foreign file leaves healthy false.
                        healthy = UpdateManifest.Text(health, "token", 32) == token &&
                            UpdateManifest.Number(health, "pid") == child.Id && UpdateManifest.Text(health, "sha256", 64) == manifest.Sha256;
                        if (healthy) { break; }
                    }
                    if (child.HasExited) { break; }
                    Thread.Sleep(100);
                }
                // A missing confirmation goes to the catch block below, which rolls back.
                if (!healthy) { throw new IOException("新版未完成啟動確認，將回復原版本。"); }
                // Once the new build is confirmed, bookkeeping failures are only logged and do not
                // cause a rollback.
                try
                {
                    WriteAtomic(Path.Combine(verifiedRoot, "accepted.json"), UpdateManifest.Serialize(
                        new { sequence = manifest.Sequence, sha256 = manifest.Sha256 }));
                    File.Delete(Path.Combine(verifiedRoot, "pending-health.json"));
                }
                catch (Exception acknowledgeException)
                {
                    Log("新版已啟動；更新紀錄整理失敗：" + acknowledgeException.Message);
                }
                Log("已更新至 " + manifest.Version + "；備份保留於原程式資料夾。");
                return 0;
            }
            catch
            {
                // The new process is stopped and given up to 10 seconds to exit before its file is
                // swapped back.
                if (child != null && !child.HasExited) { child.Kill(); child.WaitForExit(10000); }
                if (replaced)
                {
                    // Restore only the verified files and keep the failed new-version
                    // executable under a hidden name instead of deleting it.
                    RejectReparseAncestors(originalTarget); RejectReparseAncestors(backup);
                    // Both files are hashed again before swapping back; on a mismatch nothing is
                    // moved and the exception propagates.
                    if (UpdateManifest.HashFile(backup) != originalHash ||
                        UpdateManifest.HashFile(originalTarget) != manifest.Sha256)
                    { throw new CryptographicException("更新檔遭變更，停止自動回復以避免覆蓋未知檔案。"); }
                    // The backup returns to the target path, and the new version moves to the
                    // failed name.
                    File.Replace(backup, originalTarget, failed, false);
                    File.SetAttributes(originalTarget, attributes);
                    File.SetAttributes(failed, File.GetAttributes(failed) | FileAttributes.Hidden);
                    // blocked.json records the rejected sequence and hash. The pending marker is
                    // removed and the original is relaunched. The rethrow then makes
                    // TryHandleHelper return exit code 1 and show its message.
                    WriteAtomic(Path.Combine(verifiedRoot, "blocked.json"), UpdateManifest.Serialize(
                        new { sequence = manifest.Sequence, sha256 = manifest.Sha256 }));
                    File.Delete(Path.Combine(verifiedRoot, "pending-health.json"));
                    Start(originalTarget, "").Dispose();
                }
                throw;
            }
            finally { if (child != null) { child.Dispose(); } }
        }
    }
}
