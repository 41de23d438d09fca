using System;
using System.IO;
using System.Windows;
using Elvivia.Core;
using Elvivia.Updates;

namespace Elvivia
{
    /// <summary>
    /// The WPF application: its theme resources, and the start in the order the updater expects.
    /// </summary>
    public sealed class App : Application
    {
        public App()
        {
            Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("pack://application:,,,/ElviviaApp;component/src/Elvivia/Theme.xaml") });
            ShutdownMode = ShutdownMode.OnMainWindowClose;
        }

        [STAThread]
        public static int Main(string[] args) => Elvivia.Startup.Run(args, RunWindow);

        /// <summary>
        /// The engine, input hook and window, and the healthy-start acknowledgement.
        /// </summary>
        static int RunWindow()
        {
            var app = new App();
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            var engine = new Engine(Path.Combine(baseDir, "ElviviaApp.ini"), baseDir, false);
            engine.Hook = new InputHook();
            var window = new MainWindow(engine);
            Updater.AcknowledgeHealthyStartup(() => { if (app.FindResource("Card") == null) throw new InvalidDataException("介面資源不完整。"); });
            try { return app.Run(window); }
            finally { engine.Shutdown(); }
        }
    }
}

namespace Elvivia
{
    internal static class Startup
    {
        /// <summary>
        /// The update helper switch is handled before anything else, then the startup gate, and
        /// only then the window starts.
        /// </summary>
        internal static int Run(string[] args, Func<int> start)
        {
            if (Updater.TryHandleHelper(args, out int exitCode)) return exitCode;
            if (!Updater.RunStartupGate()) return 0;
            return start();
        }
    }
}

namespace Elvivia.Controls
{
    using System.Windows.Controls;
    using System.Windows.Media;

    /// <summary>
    /// A small key cap that shows a hotkey beside a label, such as "Ctrl+F6".
    /// </summary>
    public static class Keycap
    {
        public static Border Make(string key) => new Border
        {
            Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(6, 1, 6, 1), CornerRadius = new CornerRadius(4),
            BorderThickness = new Thickness(1), BorderBrush = (Brush)Application.Current.FindResource("B.Border"),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock { Text = Keys.Display(key), FontSize = 11.5, Foreground = (Brush)Application.Current.FindResource("B.Gold") },
        };
    }
}
