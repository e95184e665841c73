using Serilog;

namespace ValtaLor.Windows.Installer.Services;

/// <summary>
/// The installer's one logger. It discards events until Initialize points it at the install
/// folder's log file.
/// </summary>
public static class LoggingService
{
    public static ILogger Logger { get; private set; } = Serilog.Core.Logger.None;

    public static void Initialize(string installDirectory)
    {
        (Logger as IDisposable)?.Dispose();
        Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.File(Path.Combine(installDirectory, "Logs", "Installer.log"))
            .CreateLogger();
    }
}
