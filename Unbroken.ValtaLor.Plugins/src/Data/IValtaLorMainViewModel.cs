namespace Unbroken.ValtaLor.Plugins.Data;

/// <summary>
/// ViewModel controlling the main launcher window. Provides ability
/// to play a game and switch the view between details and home screen.
/// </summary>
public interface IValtaLorMainViewModel
{
    /// <summary>
    /// Takes the same arguments as the play call on the fullscreen view model.
    /// </summary>
    void PlayGame(IGame game, IAdditionalApplication app, IEmulator emulator,
        string overrideCommandLine);

    void Close();
    void Minimize();
    void Maximize();
    void Restore();
    void RefreshData();
    /// <summary>
    /// ListView is read only; use EnterListView or EnterImagesView to change it.
    /// </summary>
    bool ListView { get; }
    double BoxSize { get; set; }
    string ArrangeBy { get; set; }
    string ImageGroup { get; }

    /// <summary>
    /// Views are typed as object, so callers must cast them to the UI type.
    /// </summary>
    object GameDetailsView { get; }
    object ContentBackgroundView { get; }
    object ContentView { get; }

    double GameDetailsWidth { get; set; }
    double SideBarWidth { get; set; }
    double ControlsBarHeight { get; set; }

    void EnterImagesView();
    void EnterListView();
}
