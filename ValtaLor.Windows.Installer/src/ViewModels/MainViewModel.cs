/*
 * Holds the installer window's state and runs the installation when Install is chosen.
 * InstallAsync prepares the chosen folder and logging, builds the dependency checks from the two
 * optional choices and runs them. It passes the view model itself as the IInstallProgress that
 * receives status lines, and Describe turns the finished run into the lines shown as Results.
 * Every property change goes through Set, which raises PropertyChanged only when the value
 * actually changes.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using ValtaLor.Windows.Installer.Commands;
using ValtaLor.Windows.Installer.Configuration;
using ValtaLor.Windows.Installer.Services;
using ValtaLor.Windows.Installer.Services.Dependencies;

namespace ValtaLor.Windows.Installer.ViewModels
{
    /// <summary>
    /// The main window: the install folder, the optional checks, the Install command, the status
    /// lines while the checks run and the results after.
    /// </summary>
    public sealed class MainViewModel : INotifyPropertyChanged, IInstallProgress
    {
        /// <summary>
        /// Defaults to a ValtaLor folder under the user's local application data.
        /// </summary>
        private string _installDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValtaLor");
        private bool _installKLite;
        private bool _installWindowsMediaPlayer;
        private bool _isInstalling;
        private bool _isFinished;
        private string _status = string.Empty;
        private string _subStatus = string.Empty;
        private IReadOnlyList<string> _results = [];

        public MainViewModel()
        {
            // Install is offered only while no installation runs and the folder isn't blank.
            InstallCommand = new RelayCommand(InstallAsync, () => !IsInstalling && !string.IsNullOrWhiteSpace(InstallDirectory));
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        public string Title => $"ValtaLor {InstallConfig.ValtaLorVersion} Setup";

        public RelayCommand InstallCommand { get; }

        public string InstallDirectory { get => _installDirectory; set => Set(ref _installDirectory, value); }
        public bool InstallKLite { get => _installKLite; set => Set(ref _installKLite, value); }
        public bool InstallWindowsMediaPlayer { get => _installWindowsMediaPlayer; set => Set(ref _installWindowsMediaPlayer, value); }
        public bool IsInstalling { get => _isInstalling; private set => Set(ref _isInstalling, value); }
        public bool IsFinished { get => _isFinished; private set => Set(ref _isFinished, value); }
        public string Status { get => _status; private set => Set(ref _status, value); }
        public string SubStatus { get => _subStatus; private set => Set(ref _subStatus, value); }
        public IReadOnlyList<string> Results { get => _results; private set => Set(ref _results, value); }

        /// <summary>
        /// The dependency checks update Status and SubStatus through IInstallProgress while
        /// RunAsync runs.
        /// </summary>
        public void Report(string value) => Status = value;

        public void ReportSubStatus(string message) => SubStatus = message;

        private async Task InstallAsync()
        {
            // The full path is stored on App, the folder is created and logging starts there
            // before any check runs. If any of these steps throws, IsInstalling is never set.
            App.InstallDirectory = Path.GetFullPath(InstallDirectory);
            Directory.CreateDirectory(App.InstallDirectory);
            LoggingService.Initialize(App.InstallDirectory);
            IsFinished = false;
            IsInstalling = true;
            try
            {
                var checker = new DependencyChecker(DependencyChecker.CreateChecks(InstallKLite, InstallWindowsMediaPlayer));
                Results = Describe(await checker.RunAsync(this));
            }
            finally
            {
                // Runs even when a check throws. Results then keeps its previous lines, because it
                // is assigned only when RunAsync returns.
                IsInstalling = false;
                IsFinished = true;
            }
        }

        private static List<string> Describe(DependencyRunResult result)
        {
            var lines = new List<string>();
            // Lines come in a fixed order: blocked, aborted, then each failed, degraded, cancelled
            // and reboot-required name. For example, one failed "A" and a reboot for "B" give two
            // lines, and an empty result gives only "Installation complete.".
            if (result.Blocked is not null)
                lines.Add($"{result.Blocked} is not met, so ValtaLor can't be installed on this computer.");
            if (result.Aborted is not null)
                lines.Add($"{result.Aborted} failed to install; the installation was stopped.");
            lines.AddRange(result.Failed.Select(name => $"{name} failed to install."));
            lines.AddRange(result.Degraded.Select(name => $"{name} was installed with problems; see the log."));
            lines.AddRange(result.Cancelled.Select(name => $"{name} was cancelled."));
            lines.AddRange(result.RebootRequired.Select(name => $"Restart Windows to finish installing {name}."));
            if (lines.Count == 0)
                lines.Add("Installation complete.");
            return lines;
        }

        private void Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            // Equal values raise no PropertyChanged. CallerMemberName fills in the property being
            // set, so setters pass only the field and the value.
            if (EqualityComparer<T>.Default.Equals(field, value))
                return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
