/*
 * Starts the trade window. It parses the command-line options, opens a ProcessLifetime for the
 * parent process id they carry, and runs TradeForm on the Windows Forms message loop, passing it
 * the lifetime's IsAlive. It returns 0 once the form closes.
 */
using System;
using System.Web.Script.Serialization;

namespace Elvivia.Trade {
internal static class Program {
    [STAThread]
    internal static int Run(string[] args) {
        try {
            var options = TradeOptions.Parse(args);
            using (var lifetime = Elvivia.Hideout.ProcessLifetime.Open(options.ParentPid, true)) {
                System.Windows.Forms.Application.EnableVisualStyles();
                System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
                using (var form = new TradeForm(options, lifetime.IsAlive)) {
                    System.Windows.Forms.Application.Run(form);
                    return 0;
                }
            }
        } catch (Exception ex) {
            // Any exception, whether from parsing, opening the lifetime or the running form, is
            // shown here and becomes exit code 1 instead of ending the process unhandled.
            System.Windows.Forms.MessageBox.Show("交易小窗無法啟動：" + ex.Message, "CSOOO專業輔助 — 交易查價",
                System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            return 1;
        }
    }
}
}
