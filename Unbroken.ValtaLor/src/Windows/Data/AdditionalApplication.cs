using System.Drawing;
using Unbroken.ValtaLor.Data;
using Unbroken.ValtaLor.Plugins.Data;
using Unbroken.ValtaLor.SourceGenerators;

namespace Unbroken.ValtaLor.Windows.Data;

/// <summary>
/// An additional application of a game, such as another disc or version, tied to it by GameId.
/// </summary>
[DataItem]
public partial class AdditionalApplication : DataItem, IAdditionalApplication
{
    [DataTableExport("ID")] public string Id { get; set; } = Guid.NewGuid().ToString();
    [DataTableExport("GameID")] public string GameId { get; set; } = string.Empty;
    [DataTableExport] public int PlayCount { get; set; }
    [DataTableExport] public int PlayTime { get; set; }
    [DataTableExport] public string ApplicationPath { get; set; } = string.Empty;
    [DataTableExport] public bool AutoRunAfter { get; set; }
    [DataTableExport] public bool AutoRunBefore { get; set; }
    [DataTableExport] public string CommandLine { get; set; } = string.Empty;
    [DataTableExport] public string Name { get; set; } = string.Empty;
    [DataTableExport] public bool UseDosBox { get; set; }
    [DataTableExport] public bool UseEmulator { get; set; }
    [DataTableExport] public bool WaitForExit { get; set; }
    [DataTableExport] public DateTime? ReleaseDate { get; set; }
    [DataTableExport] public string Developer { get; set; } = string.Empty;
    [DataTableExport] public string Publisher { get; set; } = string.Empty;
    [DataTableExport] public string Region { get; set; } = string.Empty;
    [DataTableExport] public string Version { get; set; } = string.Empty;
    [DataTableExport] public string Status { get; set; } = string.Empty;
    [DataTableExport] public DateTime? LastPlayed { get; set; }
    [DataTableExport] public int? Disc { get; set; }
    [DataTableExport("EmulatorID")] public string EmulatorId { get; set; } = string.Empty;
    [DataTableExport] public bool SideA { get; set; }
    [DataTableExport] public bool SideB { get; set; }
    [DataTableExport] public int Priority { get; set; }
    [DataTableExport] public bool? Installed { get; set; }

    /// <summary>
    /// Icons are drawn by the desktop app (README).
    /// </summary>
    public Image GetIconImage(IGame game) => null!;

    /// <summary>
    /// Launching is the desktop app's (README): the message says so.
    /// </summary>
    public string Launch(IGame game) => DataManager.NeedsDesktopApp;

    /// <summary>
    /// The application's own command line, or else that of its emulator's settings for its game's
    /// platform.
    /// </summary>
    public string GetEffectiveCommandLine()
    {
        if (!string.IsNullOrWhiteSpace(CommandLine))
        {
            return CommandLine;
        }

        var manager = Root.DataManager;
        return manager?.GetEmulatorPlatformCommandLine(EmulatorId, manager.GetGameById(GameId)?.Platform) ?? string.Empty;
    }
}
