using System.Diagnostics;

namespace ValtaLor.Windows.Installer.Services;

public static class ProcessHelper
{
    /// <summary>
    /// Starts the process; null when it could not be started, for example when elevation was
    /// declined or the file is missing.
    /// </summary>
    public static Process? Start(ProcessStartInfo startInfo)
    {
        try
        {
            return Process.Start(startInfo);
        }
        catch (Exception ex)
        {
            LoggingService.Logger.Warning(ex, "Unable to start {FileName}.", startInfo.FileName);
            return null;
        }
    }
}
