/*
 * Holds one game row with its metadata, and derives a play-mode label and a best-known release
 * date from it. AlternateNames is filled through the relation set up in DbGameConfiguration.
 */
using System;
using System.Collections.Generic;

namespace Unbroken.ValtaLor.LocalDb.DbModels;

public class DbGame
{
    #region Properties

    public float? CommunityRating { get; set; }

    public int CommunityRatingCount { get; set; }

    public bool Cooperative { get; set; }

    public int DatabaseID { get; set; }

    public string? Developer { get; set; }

    public bool? DOS { get; set; }

    public string? ESRB { get; set; }

    public string? Genres { get; set; }

    public int? MaxPlayers { get; set; }

    public string? Name { get; set; }

    public string? CompareName { get; set; }

    public string? Overview { get; set; }

    public string? Platform { get; set; }

    public string? Publisher { get; set; }

    public DateTime? ReleaseDate { get; set; }

    public string? ReleaseType { get; set; }

    public int? ReleaseYear { get; set; }

    public string? SetupFile { get; set; }

    public string? SetupMD5 { get; set; }

    public string? SetupParameters { get; set; }

    public string? StartupFile { get; set; }

    public string? StartupMD5 { get; set; }

    public string? StartupParameters { get; set; }

    public int? SteamAppId { get; set; }

    public string? VideoURL { get; set; }

    public string? WikipediaURL { get; set; }

    public List<DbAlternateName>? AlternateNames { get; set; }

    #endregion

    #region Methods

    /// <summary>
    /// The checks are ordered so that Cooperative wins over MaxPlayers: a cooperative game with
    /// MaxPlayers 1 still yields the coop and multiplayer values.
    /// </summary>
    public string? GetPlayModeString(string coopValue, string multiplayerValue, string singlePlayerValue)
    {
        // For example, coopValue "Co-op" and multiplayerValue "Multi" give "Co-op; Multi".
        if (Cooperative)
            return coopValue + "; " + multiplayerValue;

        if (MaxPlayers == 1)
            return singlePlayerValue;

        if (MaxPlayers is > 1)
            return multiplayerValue;

        // A null MaxPlayers, or one below 1 such as 0, yields an empty string, never null.
        return string.Empty;
    }

    /// <summary>
    /// A set ReleaseDate always wins over ReleaseYear. A year outside 1 to 9999 makes the DateTime
    /// constructor throw ArgumentOutOfRangeException.
    /// </summary>
    public DateTime? GetReleaseDateWithYearFallback()
    {
        // If release date is set, use it.
        if (ReleaseDate is not null)
            return ReleaseDate;

        // Otherwise, if release year is set, use that, with month/day set to January 1st.
        if (ReleaseYear is not null)
            return new DateTime(ReleaseYear.Value, 1, 1);

        // When neither value is set, callers get null rather than a default date.
        return null;
    }

    #endregion
}
