using System;
using System.Drawing;
using System.IO;

namespace Elvivia.Timeless
{
    /// <summary>
    /// Which addresses the embedded tool shows, which it hands to the default browser, and where
    /// the window and the browser profile go.
    /// </summary>
    static class TimelessPolicy
    {
        internal static readonly Uri Home = new Uri("https://poe-timeless-jewels.pages.dev/");
        static readonly Size PreferredClient = new Size(1400, 900);

        internal static string ProfilePath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ELVIVIA", "WebView2", "Timeless"); }
        }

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
        /// Only HTTPS pages of the tool's own host, on the default port and without user info.
        /// </summary>
        internal static bool IsInternal(string url)
        {
            return Uri.TryCreate(url, UriKind.Absolute, out Uri uri) && uri.Scheme == Uri.UriSchemeHttps &&
                uri.IsDefaultPort && uri.UserInfo == "" &&
                string.Equals(uri.Host, Home.Host, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A link the page raises may leave for the default browser when it is plain HTTPS on the
        /// default port, carries no user info and is not one of the tool's own pages.
        /// </summary>
        internal static bool IsExternalLink(string url)
        {
            return Uri.TryCreate(url, UriKind.Absolute, out Uri uri) && uri.Scheme == Uri.UriSchemeHttps &&
                uri.IsDefaultPort && uri.UserInfo == "" && !IsInternal(url);
        }
    }
}
