using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Elvivia.Timeless
{
    /// <summary>
    /// Downloads Microsoft's Evergreen bootstrapper and runs its silent install.
    /// </summary>
    static class WebView2RuntimeInstaller
    {
        static readonly Uri Bootstrapper = new Uri("https://go.microsoft.com/fwlink/p/?LinkId=2124703");

        internal static async Task InstallAsync(CancellationToken cancellation)
        {
            // A folder per attempt, removed afterwards whatever the outcome.
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            try
            {
                string installer = Path.Combine(folder, "MicrosoftEdgeWebview2Setup.exe");
                // This adds TLS 1.2 to the process-wide setting and keeps the protocols already
                // enabled.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                // GetAsync buffers the whole body by default, so the two-minute timeout covers the
                // download as well as the headers.
                using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(2) })
                using (HttpResponseMessage response = await http.GetAsync(Bootstrapper, cancellation))
                using (FileStream file = File.Create(installer))
                {
                    // The file already exists at this point. On a failed status it stays empty and
                    // the finally block removes it.
                    response.EnsureSuccessStatusCode();
                    await (await response.Content.ReadAsStreamAsync()).CopyToAsync(file, 81920, cancellation);
                }
                using (Process process = Process.Start(new ProcessStartInfo(installer, "/silent /install")
                    { UseShellExecute = false, CreateNoWindow = true }))
                {
                    // Waits at most three minutes; a cancel leaves the installer running on its own.
                    var exited = new TaskCompletionSource<bool>();
                    process.EnableRaisingEvents = true;
                    process.Exited += (_, __) => exited.TrySetResult(true);
                    // Checked after subscribing, so an exit before the handler was attached still
                    // completes the wait.
                    if (process.HasExited) exited.TrySetResult(true);
                    // A cancel completes exited.Task as cancelled, which ends the wait and makes
                    // the await below throw.
                    using (cancellation.Register(() => exited.TrySetCanceled()))
                        if (await Task.WhenAny(exited.Task, Task.Delay(180000)) != exited.Task)
                            throw new TimeoutException("WebView2 安裝逾時");
                    await exited.Task;
                    if (process.ExitCode != 0) throw new InvalidOperationException("WebView2 安裝程式結束代碼 " + process.ExitCode);
                }
            }
            finally { try { Directory.Delete(folder, true); } catch { } }
        }
    }
}
