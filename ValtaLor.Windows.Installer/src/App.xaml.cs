using System.Windows;

namespace ValtaLor.Windows.Installer
{
    public partial class App : Application
    {
        /// <summary>
        /// The folder ValtaLor is installed into; the main window sets it before the checks run.
        /// </summary>
        public static string InstallDirectory { get; set; } = string.Empty;

        private void OnStartup(object sender, StartupEventArgs e) => new MainWindow().Show();
    }
}
