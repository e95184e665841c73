/*
 * Defines a progress sink with a second channel for a sub-status message beside the main one.
 */
namespace ValtaLor.Windows.Installer.Services
{
    public interface IInstallProgress : IProgress<string>
    {
        void ReportSubStatus(string message);
    }
}
