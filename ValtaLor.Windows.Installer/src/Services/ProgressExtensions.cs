/*
 * Posts the status line shown while a dependency is downloaded or installed, naming the check by
 * its Name.
 */
using ValtaLor.Windows.Installer.Services.Dependencies;

namespace ValtaLor.Windows.Installer.Services;

public static class ProgressExtensions
{
    public static void ReportDownloading(this IProgress<string> progress, IDependencyCheck check)
        => progress.Report($"Downloading {check.Name}...");

    public static void ReportInstalling(this IProgress<string> progress, IDependencyCheck check)
        => progress.Report($"Installing {check.Name}...");
}
