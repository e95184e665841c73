/*
 * Exposes read-only front-end state flags, the current Big Box theme, the selected games, and a
 * nullable selected platform.
 */
namespace Unbroken.ValtaLor.Plugins.Data;

public interface IStateManager
{
    bool IsBigBoxLocked { get; }
    bool IsBigBoxInAttractMode { get; }
    bool IsBigBox { get; }
    bool IsPremium { get; }

    IGame[] GetAllSelectedGames();

    string BigBoxCurrentTheme { get; }

    /// <summary>
    /// The return type is nullable, so callers must handle the case where no platform is returned.
    /// </summary>
    IPlatform? GetSelectedPlatform();
}
