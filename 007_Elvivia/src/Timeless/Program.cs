using System;
using System.Windows.Forms;

namespace Elvivia.Timeless
{
    internal static class Program
    {
        /// <summary>
        /// Runs the Timeless window for as long as the parent given by --parent lives. Argument
        /// errors exit with 2, a failed start with 1.
        /// </summary>
        [STAThread]
        internal static int Run(string[] args)
        {
            int parent = 0;
            if (args == null || args.Length != 2 || args[0] != "--parent" ||
                !int.TryParse(args[1], out parent) || parent <= 0) return 2;
            try
            {
                using (var lifetime = Elvivia.Hideout.ProcessLifetime.Open(parent, true))
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    // The form polls the parent's liveness and closes itself when it ends.
                    using (var form = new TimelessForm(lifetime.IsAlive))
                    {
                        Application.Run(form);
                        return 0;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("永恆珠寶視窗無法啟動：" + ex.Message, "CSOOO專業輔助 — 永恆珠寶",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return 1;
            }
        }
    }
}
