using System;
using System.IO;
using System.Windows;

namespace OceanoDrop.Desktop {
    internal static class Program {
        /// <summary>
        /// Loads DesktopWindow.xaml, lets DesktopWindow drive it with the engine beside the program,
        /// and shuts the engine down once the window has closed.
        /// </summary>
        [STAThread]
        static void Main() {
            Application application = new Application();
            Window window = (Window)Application.LoadComponent(new Uri("/OceanoDrop;component/DesktopWindow.xaml", UriKind.Relative));
            string enginePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "engine", "oceanodrop-cli.exe");
            using (DesktopWindow desktop = new DesktopWindow(window, enginePath, EngineClient.ConfigurationFolder())) {
                desktop.Start();
                application.Run(window);
            }
        }
    }
}
