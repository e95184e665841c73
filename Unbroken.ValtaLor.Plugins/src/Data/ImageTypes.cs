/*
 * Defines image type names as string constants and offers two collections built from them. One is
 * a list of all fifty, and the other is a set of the sixteen storefront-branded types. Each
 * collection is built on its first call and cached, and every later call returns that same List or
 * HashSet instance. A caller that modifies a returned collection therefore changes what every
 * later caller receives.
 */
namespace Unbroken.ValtaLor.Plugins.Data;

public static class ImageTypes
{
    /// <summary>
    /// Both stay null until their method is first called, then hold the cached instance.
    /// </summary>
    private static List<string>? list;
    private static HashSet<string>? integrationSet;

    /// <summary>
    /// These are compile-time constants, so their values are copied into the assemblies that use
    /// them; a changed value only takes effect in callers after they are rebuilt.
    /// </summary>
    public const string BoxFront = "Box - Front";
    public const string BoxFrontReconstructed = "Box - Front - Reconstructed";
    public const string BoxBack = "Box - Back";
    public const string BoxBackReconstructed = "Box - Back - Reconstructed";
    public const string Box3D = "Box - 3D";
    public const string BoxSpine = "Box - Spine";
    public const string BoxFull = "Box - Full";
    public const string AdvertisementFlyerFront = "Advertisement Flyer - Front";
    public const string AdvertisementFlyerBack = "Advertisement Flyer - Back";
    public const string ArcadeCabinet = "Arcade - Cabinet";
    public const string ArcadeCircuitBoard = "Arcade - Circuit Board";
    public const string ArcadeControlPanel = "Arcade - Control Panel";
    public const string ArcadeControlsInformation = "Arcade - Controls Information";
    public const string ArcadeMarquee = "Arcade - Marquee";
    public const string Banner = "Banner";
    public const string CartFront = "Cart - Front";
    public const string CartBack = "Cart - Back";
    public const string Cart3D = "Cart - 3D";
    public const string ClearLogo = "Clear Logo";
    public const string Disc = "Disc";
    public const string FanartBoxFront = "Fanart - Box - Front";
    public const string FanartBoxBack = "Fanart - Box - Back";
    public const string FanartCartFront = "Fanart - Cart - Front";
    public const string FanartCartBack = "Fanart - Cart - Back";
    public const string FanartBackground = "Fanart - Background";
    public const string FanartDisc = "Fanart - Disc";
    public const string ScreenshotGameplay = "Screenshot - Gameplay";
    public const string ScreenshotGameTitle = "Screenshot - Game Title";
    public const string ScreenshotGameSelect = "Screenshot - Game Select";
    public const string ScreenshotGameOver = "Screenshot - Game Over";
    public const string ScreenshotHighScores = "Screenshot - High Scores";
    public const string SteamBanner = "Steam Banner";
    public const string SteamPoster = "Steam Poster";
    public const string SteamScreenshot = "Steam Screenshot";
    public const string GogScreenshot = "GOG Screenshot";
    public const string GogPoster = "GOG Poster";
    public const string EpicGamesPoster = "Epic Games Poster";
    public const string EpicGamesBackground = "Epic Games Background";
    public const string EpicGamesScreenshot = "Epic Games Screenshot";
    public const string OriginPoster = "Origin Poster";
    public const string OriginBackground = "Origin Background";
    public const string OriginScreenshot = "Origin Screenshot";
    public const string UplayBackground = "Uplay Background";
    public const string UplayThumbnail = "Uplay Thumbnail";
    public const string AmazonBackground = "Amazon Background";
    public const string AmazonScreenshot = "Amazon Screenshot";
    public const string AmazonPoster = "Amazon Poster";
    public const string Icon = "Icon";
    public const string Square = "Square";
    public const string Poster = "Poster";

    /// <summary>
    /// Every constant declared above appears exactly once in this list.
    /// </summary>
    public static List<string> GetList()
    {
        if (list is not null)
        {
            return list;
        }

        // Callers see this order. It follows the declarations except within some storefront
        // groups, where, for example, GogPoster comes before GogScreenshot and EpicGamesBackground
        // before EpicGamesPoster.
        list =
        [
            BoxFront,
            BoxFrontReconstructed,
            BoxBack,
            BoxBackReconstructed,
            Box3D,
            BoxSpine,
            BoxFull,
            AdvertisementFlyerFront,
            AdvertisementFlyerBack,
            ArcadeCabinet,
            ArcadeCircuitBoard,
            ArcadeControlPanel,
            ArcadeControlsInformation,
            ArcadeMarquee,
            Banner,
            CartFront,
            CartBack,
            Cart3D,
            ClearLogo,
            Disc,
            FanartBoxFront,
            FanartBoxBack,
            FanartCartFront,
            FanartCartBack,
            FanartBackground,
            FanartDisc,
            ScreenshotGameplay,
            ScreenshotGameTitle,
            ScreenshotGameSelect,
            ScreenshotGameOver,
            ScreenshotHighScores,
            SteamBanner,
            SteamPoster,
            SteamScreenshot,
            GogPoster,
            GogScreenshot,
            EpicGamesBackground,
            EpicGamesPoster,
            EpicGamesScreenshot,
            OriginBackground,
            OriginPoster,
            OriginScreenshot,
            UplayBackground,
            UplayThumbnail,
            AmazonBackground,
            AmazonScreenshot,
            AmazonPoster,
            Icon,
            Square,
            Poster
        ];

        return list;
    }

    /// <summary>
    /// Returns the storefront-branded types, from SteamBanner through AmazonPoster, all of which
    /// are also in GetList, so a new storefront type must be added to both collections. The set
    /// uses the default string comparer, which is case-sensitive, so "steam poster" does not match
    /// SteamPoster.
    /// </summary>
    public static HashSet<string> IntegrationImageTypes()
    {
        if (integrationSet is not null)
        {
            return integrationSet;
        }

        integrationSet =
        [
            SteamBanner,
            SteamPoster,
            SteamScreenshot,
            GogPoster,
            GogScreenshot,
            EpicGamesBackground,
            EpicGamesPoster,
            EpicGamesScreenshot,
            OriginBackground,
            OriginPoster,
            OriginScreenshot,
            UplayBackground,
            UplayThumbnail,
            AmazonBackground,
            AmazonScreenshot,
            AmazonPoster
        ];

        return integrationSet;
    }
}
