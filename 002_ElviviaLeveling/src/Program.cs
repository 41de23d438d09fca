using System;
using System.IO;
using System.Windows;

namespace Elvivia.Leveling
{
    internal static class Program
    {
        /// <summary>
        /// "--parent &lt;pid&gt; --state &lt;abs path&gt; --session &lt;id&gt; [--pob]": the overlay
        /// runs while the parent lives. Argument errors exit with 2, a failed start with 1.
        /// </summary>
        [STAThread]
        internal static int Run(string[] args)
        {
            int parent = 0; string state = "", session = ""; bool pob = false;
            for (int i = 0; i < (args?.Length ?? 0); i++)
            {
                if (args[i] == "--pob" && !pob) { pob = true; continue; }
                if (i + 1 >= args.Length) return 2;
                if (args[i] == "--parent" && parent == 0 && int.TryParse(args[i + 1], out parent) && parent > 0) { i++; continue; }
                if (args[i] == "--state" && state == "" && Path.IsPathRooted(args[i + 1])) { state = args[++i]; continue; }
                if (args[i] == "--session" && session == "" && args[i + 1].Length is > 0 and <= 128) { session = args[++i]; continue; }
                return 2;
            }
            if (parent <= 0 || state == "" || session == "") return 2;
            try
            {
                using (var lifetime = Elvivia.Hideout.ProcessLifetime.Open(parent, true))
                {
                    string storage = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ELVIVIA", "Leveling");
                    Directory.CreateDirectory(storage);
                    var controller = new LevelingController(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "leveling-campaign.json"), storage);
                    var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
                    var window = new LevelingWindow(controller, new AreaSnapshotReader(state, parent, session), lifetime.IsAlive);
                    if (pob) window.Loaded += (_, __) => PobDialog.Show(window, controller);
                    return app.Run(window);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("拓荒助手無法啟動：" + ex.Message, "CSOOO專業輔助 — 拓荒助手", MessageBoxButton.OK, MessageBoxImage.Information);
                return 1;
            }
        }
    }
}
