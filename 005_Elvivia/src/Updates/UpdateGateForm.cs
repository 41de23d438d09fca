using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Elvivia.Updates
{
    /// <summary>
    /// The startup gate: checks the signed stable release list against this build. The current
    /// release closes it with OK; a newer one is offered and applied by the helper switch; a list
    /// that cannot be verified is reported and the program does not start.
    /// </summary>
    internal sealed class UpdateGateForm : Form
    {
        /// <summary>
        /// This build's release sequence and version, as the signed list names them.
        /// </summary>
        internal const int Sequence = 2026112510;
        internal static readonly string Version = Elvivia.CloudIntegration.CloudBuildConfiguration.Create().ProductVersion;
        readonly Label message = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Padding = new Padding(18), Text = "正在確認正式版本…" };
        readonly Button update = new Button { Text = "下載並更新", AutoSize = true, Visible = false };
        readonly Button retry = new Button { Text = "重試", AutoSize = true, Visible = false };
        readonly Button quit = new Button { Text = "結束", AutoSize = true };
        UpdateManifest? offered;
        string job = "";

        /// <summary>
        /// The update service origin: ELVIVIA_UPDATE_ORIGIN when set, otherwise the licence service's.
        /// </summary>
        internal static Uri Origin => new Uri(Environment.GetEnvironmentVariable("ELVIVIA_UPDATE_ORIGIN") ??
            Elvivia.CloudIntegration.CloudBuildConfiguration.Create().ServiceOrigin.AbsoluteUri);

        internal UpdateGateForm()
        {
            Text = "ELVIVIA 更新檢查"; ClientSize = new Size(520, 200); StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
            buttons.Controls.AddRange(new Control[] { quit, retry, update });
            Controls.Add(message); Controls.Add(buttons);
            quit.Click += (_, __) => { DialogResult = DialogResult.Cancel; Close(); };
            retry.Click += async (_, __) => await CheckAsync();
            update.Click += async (_, __) => await ApplyAsync();
            Shown += async (_, __) => await CheckAsync();
        }

        internal string Message => message.Text;

        internal async Task CheckAsync()
        {
            retry.Visible = update.Visible = false; message.Text = "正在確認正式版本…";
            try
            {
                string envelope;
                using (var http = new HttpClient(Updater.CreateTransport()) { Timeout = TimeSpan.FromSeconds(20) })
                    envelope = await http.GetStringAsync(new Uri(Origin, "updates/stable.json"));
                // The list is kept as the job's manifest, so the signed copy checked here is the one
                // the helper applies.
                string token = Guid.NewGuid().ToString("N");
                job = Updater.Job(Updater.InstallRoot(Updater.Executable), token);
                Updater.RejectReparseAncestors(job);
                Directory.CreateDirectory(job);
                Updater.WriteAtomic(Path.Combine(job, "manifest.json"), envelope);
                var manifest = Updater.ReadManifest(job);
                if (Updater.IsCurrentRelease(manifest, Updater.Executable, Sequence, Version)) { DialogResult = DialogResult.OK; Close(); return; }
                offered = manifest;
                message.Text = "有新的正式版本 " + manifest.Version + "，請更新後再使用。";
                update.Visible = true;
            }
            catch (Exception ex)
            {
                Updater.Log("更新檢查失敗：" + ex.Message);
                message.Text = "無法確認正式版本，程式不會啟動。\r\n" + ex.Message;
                retry.Visible = true;
            }
        }

        /// <summary>
        /// Downloads the offered package into the job, hands the job to a copy of this program
        /// started with the helper switch, and closes once the helper is ready to replace it.
        /// </summary>
        async Task ApplyAsync()
        {
            if (offered == null) return;
            update.Enabled = false; message.Text = "正在下載更新…";
            try
            {
                Updater.PrivateDirectory(job);
                string package = Path.Combine(job, "package.exe"), token = Path.GetFileName(job);
                using (var http = new HttpClient(Updater.CreateTransport()) { Timeout = TimeSpan.FromMinutes(5) })
                using (var input = await http.GetStreamAsync(new Uri(Origin, offered.AssetPath)))
                using (var file = File.Create(package)) await input.CopyToAsync(file);
                Updater.VerifyPackage(package, offered);
                File.Copy(Updater.Executable, Path.Combine(job, "apply.exe"), true);
                var self = Process.GetCurrentProcess();
                Updater.WriteAtomic(Path.Combine(job, "job.json"), UpdateManifest.Serialize(new { target = Updater.Executable, parentPid = self.Id,
                    parentStartUtcTicks = self.StartTime.ToUniversalTime().Ticks, oldSha256 = UpdateManifest.HashFile(Updater.Executable) }));
                using (var ready = new EventWaitHandle(false, EventResetMode.ManualReset, @"Local\ELVIVIA.UpdateReady." + token))
                {
                    Updater.Start(Path.Combine(job, "apply.exe"), Updater.HelperSwitch + " " + token);
                    if (!await Task.Run(() => ready.WaitOne(120000))) throw new TimeoutException("更新程序沒有回應。");
                }
                DialogResult = DialogResult.Cancel; Close();
            }
            catch (Exception ex)
            {
                Updater.Log("更新下載失敗：" + ex.Message);
                message.Text = "更新未完成：" + ex.Message; update.Enabled = true; retry.Visible = true;
            }
        }
    }
}
