using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Elvivia.Trade
{
    /// <summary>
    /// Where the window opens, when a close only hides it, and where the browser profile lives.
    /// </summary>
    internal static class WindowBehavior
    {
        static readonly Size PreferredClient = new Size(2160, 1480);

        internal static string ProfilePath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ELVIVIA", "WebView2", "Trade");

        /// <summary>
        /// The preferred client size plus the frame, clamped to the working area and centred in it.
        /// </summary>
        internal static Rectangle InitialBounds(Rectangle workingArea, Size frame)
        {
            int width = Math.Min(PreferredClient.Width + frame.Width, workingArea.Width);
            int height = Math.Min(PreferredClient.Height + frame.Height, workingArea.Height);
            return new Rectangle(workingArea.Left + (workingArea.Width - width) / 2,
                workingArea.Top + (workingArea.Height - height) / 2, width, height);
        }

        /// <summary>
        /// Only the user's own close while the parent lives keeps the session (the window hides).
        /// </summary>
        internal static bool KeepSession(CloseReason reason, bool exiting, bool parentAlive) =>
            !exiting && reason == CloseReason.UserClosing && parentAlive;
    }
}
