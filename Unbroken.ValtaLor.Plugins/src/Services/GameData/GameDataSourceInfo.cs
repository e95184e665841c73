/*
 * Extends the shared source info with flags for the kinds of game data the source supports.
 */
namespace Unbroken.ValtaLor.Plugins.Services.GameData;

public sealed class GameDataSourceInfo : PluginSourceInfo
{
    public bool SupportsCatalogs { get; init; }

    public bool SupportsMetadata { get; init; }

    public bool SupportsMedia { get; init; }

    public bool SupportsCompletionTimes { get; init; }
}
