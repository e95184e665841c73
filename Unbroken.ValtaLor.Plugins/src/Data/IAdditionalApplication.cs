/*
 * Describes an additional application tied to a game by GameId, with launch options such as path,
 * command line, emulator and auto-run or wait flags, play statistics and release details, plus
 * methods that launch it or build its icon for a given game and return its effective command line.
 * IAlternateName pairs a game ID with another name and its region.
 */
using System;
using System.Drawing;

namespace Unbroken.ValtaLor.Plugins.Data;

/// <summary>
/// An additional application attached to a game.
/// </summary>
public interface IAdditionalApplication
{
    string Id { get; }

    string GameId { get; }

    int PlayCount { get; set; }

    int PlayTime { get; set; }

    string ApplicationPath { get; set; }

    bool AutoRunAfter { get; set; }

    bool AutoRunBefore { get; set; }

    string CommandLine { get; set; }

    string Name { get; set; }

    bool UseDosBox { get; set; }

    bool UseEmulator { get; set; }

    bool WaitForExit { get; set; }

    DateTime? ReleaseDate { get; set; }

    string Developer { get; set; }

    string Publisher { get; set; }

    string Region { get; set; }

    string Version { get; set; }

    string Status { get; set; }

    DateTime? LastPlayed { get; set; }

    int? Disc { get; set; }

    string EmulatorId { get; set; }

    bool SideA { get; set; }

    bool SideB { get; set; }

    int Priority { get; set; }

    bool? Installed { get; set; }

    Image GetIconImage(IGame game);

    string Launch(IGame game);

    string GetEffectiveCommandLine();
}

/// <summary>
/// An alternate name of a game.
/// </summary>
public interface IAlternateName
{
    string GameId { get; set; }

    string Name { get; set; }

    string Region { get; set; }
}
