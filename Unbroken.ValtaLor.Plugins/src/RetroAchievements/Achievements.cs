/*
 * Declares data shapes for a RetroAchievements-style API, mostly classes of public string fields
 * that hold counts and dates unparsed, along with an obsolete interface exposing lookups that
 * return them. Two interface methods have default bodies returning null, so implementers may omit
 * them.
 */
using System;
using System.Collections.Generic;
using Unbroken.ValtaLor.Plugins.Components.Achievements;
using Unbroken.ValtaLor.Plugins.Data;
using Unbroken.ValtaLor.Plugins.Services.Achievements;

namespace Unbroken.ValtaLor.Plugins.RetroAchievements;

/// <summary>
/// Every value, including counts, points and dates, is kept as a string; parsing is left to the
/// reader.
/// </summary>
public class Achievement
{
    public string ID;
    public string NumAwarded;
    public string NumAwardedHardcore;
    public string Title;
    public string Description;
    public string Points;
    public string TrueRatio;
    public string Author;
    public string DateModified;
    public string DateCreated;
    public string BadgeName;
    public string DisplayOrder;
    public string MemAddr;
    public string DateEarned;
    public string DateEarnedHardcore;
    public string Type;
}

/// <summary>
/// Inside this namespace, Console resolves to this class, so code here that wants System.Console
/// must qualify it.
/// </summary>
public class Console
{
    public string ID;
    public string Name;

    /// <summary>
    /// Returns an empty string rather than null when Name is unset.
    /// </summary>
    public override string ToString()
    {
        return Name ?? string.Empty;
    }
}

/// <summary>
/// Hashes is an array that stays null unless it is assigned.
/// </summary>
public class Game
{
    public string Title;
    public string ID;
    public string ConsoleID;
    public string ImageIcon;
    public string ConsoleName;
    public string[] Hashes;
}

/// <summary>
/// Unlike the other shapes, this one uses typed properties; the dates are nullable to allow for an
/// absent value.
/// </summary>
public class GameCompletionProgress
{
    public int GameId { get; set; }

    public string Title { get; set; }

    public string ImageIcon { get; set; }

    public int ConsoleId { get; set; }

    public string ConsoleName { get; set; }

    public int MaxPossible { get; set; }

    public int NumAwarded { get; set; }

    public int NumAwardedHardcore { get; set; }

    public DateTime? MostRecentAwardedDate { get; set; }

    public string HighestAwardKind { get; set; }

    public DateTime? HighestAwardDate { get; set; }
}

public class GameInfo
{
    public string Title;
    public string ForumTopicID;
    public string ConsoleID;
    public string ConsoleName;
    public string Flags;
    public string ImageIcon;
    public string GameIcon;
    public string ImageTitle;
    public string ImageIngame;
    public string ImageBoxArt;
    public string Publisher;
    public string Developer;
    public string Genre;
    public string Released;
    public string GameTitle;
    public string Console;
}

/// <summary>
/// Achievements is keyed by string and is null unless it is assigned.
/// </summary>
public class GameInfoWithProgress
{
    public string ID;
    public string Title;
    public string ConsoleID;
    public string ForumTopicID;
    public string Flags;
    public string ImageIcon;
    public string ImageTitle;
    public string ImageIngame;
    public string ImageBoxArt;
    public string Publisher;
    public string Developer;
    public string Genre;
    public string Released;
    public string IsFinal;
    public string ConsoleName;
    public string RichPresencePatch;
    public string NumAchievements;
    public string NumDistinctPlayersCasual;
    public string NumDistinctPlayersHardcore;
    public string NumAwardedToUser;
    public string NumAwardedToUserHardcore;
    public string UserCompletion;
    public string UserCompletionHardcore;
    public string MedianTimeToBeatHardcore;
    public string MedianTimeToMaster;
    public string TimesUsedInHardcoreBeatMedian;
    public string TimesUsedInMasteryMedian;
    public string HighestAwardKind;
    public Dictionary<string, Achievement> Achievements;
}

/// <summary>
/// Any reference to this interface produces an obsolete warning.
/// </summary>
[Obsolete(
    "Use Services.Achievements.IAchievementManager for provider-neutral achievement data. " +
    "This interface remains supported for existing integrations.")]
public interface IRetroAchievementsApi
{
    bool GetHasCredentials();

    GameInfoWithProgress GetGameInfoWithProgress(IGame game);

    /// <summary>
    /// Implementers that do not override this get null, so callers must handle a null result.
    /// </summary>
    GameInfoWithProgress GetGameProgression(IGame game)
    {
        return null;
    }

    IEnumerable<RecentlyPlayedGame> GetRecentlyPlayedGames(int count, int offset);

    UserRankAndScore GetUserRankAndScore();

    GameInfoWithProgress GetGameInfoWithProgress(string gameId);

    GameInfo GetGameInfo(string gameId);

    IEnumerable<Game> GetGamesForConsole(string consoleId);

    IEnumerable<Console> GetConsoles();

    /// <summary>
    /// As with the IGame overload, the default body returns null.
    /// </summary>
    GameInfoWithProgress GetGameProgression(string gameId)
    {
        return null;
    }

    UserSummary GetUserSummary(int recentGamesCount, int recentAchievementCount);

    List<GameCompletionProgress> GetAllUserCompletionProgress();
}

/// <summary>
/// The member names are kept exactly as written, including the lowercase ones.
/// </summary>
public class LastActivity
{
    public string ID;
    public string timestamp;
    public string lastupdate;
    public string activitytype;
    public string User;
    public string data;
    public string data2;
}

public class RecentAchievement
{
    public string ID;
    public string GameID;
    public string GameTitle;
    public string Title;
    public string Description;
    public string Points;
    public string BadgeName;
    public string IsAwarded;
    public string DateAwarded;
    public string HardcoreAchieved;
}

public class RecentAwards
{
    public string NumPossibleAchievements;
    public string PossibleScore;
    public string NumAchieved;
    public string ScoreAchieved;
    public string NumAchievedHardcore;
    public string ScoreAchievedHardcore;
}

public class RecentlyPlayedGame
{
    public string GameID;
    public string ConsoleID;
    public string ConsoleName;
    public string Title;
    public string ImageIcon;
    public string LastPlayed;
    public string MyVote;
    public string NumPossibleAchievements;
    public string PossibleScore;
    public string NumAchieved;
    public string ScoreAchieved;
}

/// <summary>
/// Unlike most shapes here, this class uses auto-properties rather than public fields.
/// </summary>
public class UserPoints
{
    public string Points { get; set; }

    public string SoftcorePoints { get; set; }

    public string TotalPoints { get; set; }

    public string TotalSoftcorePoints { get; set; }
}

public class UserRankAndScore
{
    public string Score;
    public string Rank;
}

/// <summary>
/// Holds nested collections that are all null unless they are assigned, including a dictionary of
/// dictionaries of recent achievements.
/// </summary>
public class UserSummary
{
    public string Username;
    public string RecentlyPlayedCount;
    public List<RecentlyPlayedGame> RecentlyPlayed;
    public string MemberSince;
    public LastActivity LastActivity;
    public string RichPresenceMsg;
    public string LastGameID;
    public string ContribCount;
    public string ContribYield;
    public string TotalPoints;
    public string TotalTruePoints;
    public string Permissions;
    public string Untracked;
    public string ID;
    public string UserWallActive;
    public string Motto;
    public string Rank;
    public Dictionary<string, RecentAwards> Awarded;
    public Dictionary<string, Dictionary<string, RecentAchievement>> RecentAchievements;
    public string UserPic;
    public string Status;
}
