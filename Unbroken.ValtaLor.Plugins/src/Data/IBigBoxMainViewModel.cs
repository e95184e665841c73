/*
 * Declares the calls a plugin can make on the Big Box main view. The parameterless Show methods
 * switch between groupings, and the ShowGames overloads narrow by filter type and value or by
 * platform.
 */
using System;

namespace Unbroken.ValtaLor.Plugins.Data;

public interface IBigBoxMainViewModel
{
    void ShowPlatforms();
    void ShowPlatformCategories();
    void ShowPlaylists();
    void ShowGenres();
    void ShowDevelopers();
    void ShowPublishers();
    void ShowRatings();
    void ShowPlayModes();
    void ShowRegions();
    void ShowSeries();
    void ShowStatuses();
    void ShowSources();
    void ShowOptions();
    void ShowSystem(bool rebuild);
    void ShowGames();
    void ShowAllGames();
    /// <summary>
    /// The method returns void, so any text reaches the caller only through the onFinished
    /// callback.
    /// </summary>
    void ShowOnScreenKeyboard(string text, Action<string> onFinished);
    void ShowGame(IGame game, FilterType filterType);
    /// <summary>
    /// Both ShowGames overloads need an argument, so a call with none binds to the parameterless
    /// ShowGames.
    /// </summary>
    void ShowGames(FilterType filterType, string filterValue);
    void ShowGames(IPlatform platform);
    void PlayGame(IGame game, IAdditionalApplication app, IEmulator emulator, string overrideCommandLine);
    void Search(string query);
}
