/*
 * Checks that the plug-in and theme catalogues are read from XML served by the web host from
 * StandIns.StartWeb, and that each catalogue call returns null when nothing is served at its
 * address. Each test first calls the catalogue before any web.Put to see the failed download. It
 * then registers a body under a host and path and reads the catalogue again. The helper methods
 * build the theme, theme version and screenshot elements that the theme test joins into one Themes
 * document. The collection attribute keeps these tests from running alongside others that share
 * the same web host.
 */
using Unbroken.ValtaLor;
using Unbroken.ValtaLor.Plugins;
using Unbroken.ValtaLor.Themes;
using ValtaLor.Tests.Support;

namespace ValtaLor.Tests.Core;

/// <summary>
/// The plug-in and theme catalogues as downloaded from their hosts (the web stand-in).
/// </summary>
[Collection(StandIns.Web)]
public class CatalogueDownloadTests
{
    /// <summary>
    /// Theme type ids that the catalogue maps to the names asserted below, "Big Box" and "Android".
    /// </summary>
    private const string BigBox = "17db021c-cec1-4233-8d83-4a7c5addf962";
    private const string Android = "43d332f1-2814-4ef7-9d70-ac607b690937";

    [Fact]
    public void PluginCatalogueIsDownloadedAndAFailedDownloadGivesNull()
    {
        using var web = StandIns.StartWeb();
        // Nothing has been put at the catalogue address yet, so the download fails and the call
        // returns null rather than an empty list.
        Assert.Null(Plugin.GetAllPlugins());

        var id = Guid.NewGuid();
        web.Put("www.plugin-catalog.example/Handlers/PluginsXml.ashx", "<Plugins>" +
            PluginCatalogTests.PluginRow(id, "Downloaded", "https://support.example/d", "https://source.example/d") +
            PluginCatalogTests.VersionRow(id, "4.2", "2024-01-01", approved: "2024-01-02") + "</Plugins>");

        // The rows come from PluginCatalogTests' helpers: one plug-in row with one approved
        // version gives exactly one plug-in, whose latest applicable version is that 4.2 and which
        // is not installed.
        var plugin = Assert.Single(Plugin.GetAllPlugins());
        Assert.Equal(id, plugin.PluginId);
        Assert.Equal("4.2", plugin.LatestApplicableVersionString);
        Assert.False(plugin.Installed);
    }

    /// <summary>
    /// Builds one Theme element; passing credits as false leaves out the Credits element
    /// altogether, which the Android check reads back as a null Credits.
    /// </summary>
    private static string ThemeRow(Guid id, string type, string name, bool credits = true) =>
        $"<Theme><ThemeId>{id}</ThemeId><UserId>3</UserId><ThemeTypeId>{type}</ThemeTypeId><Name>{name}</Name><Developer>Dev</Developer>" +
        $"<Description>D</Description><Requirements>R</Requirements>{(credits ? "<Credits>C</Credits>" : "")}<SixteenByNineOnly>true</SixteenByNineOnly>" +
        "<FourByThreeOnly>false</FourByThreeOnly><TwentyOneByNineOnly>false</TwentyOneByNineOnly><NineBySixteenOnly>false</NineBySixteenOnly>" +
        "<DateAdded>2024-01-01</DateAdded><SupportUrl>https://support.example/t</SupportUrl><Popularity>8</Popularity><Liked>true</Liked></Theme>";

    /// <summary>
    /// Builds one ThemeVersion element with a fresh id; an empty approved, rejected or required
    /// argument leaves that element blank, and the test treats a blank as not approved, not
    /// rejected or no app version needed.
    /// </summary>
    private static string ThemeVersionRow(Guid themeId, string version, string approved = "", string rejected = "", string required = "") =>
        $"<ThemeVersion><ThemeVersionId>{Guid.NewGuid()}</ThemeVersionId><ThemeId>{themeId}</ThemeId><Version>{version}</Version><Changes>v{version}</Changes>" +
        $"<DownloadFileName>{version}.zip</DownloadFileName><DateAdded>2024-01-01</DateAdded><DateApproved>{approved}</DateApproved>" +
        $"<DateRejected>{rejected}</DateRejected><AppVersionRequired>{required}</AppVersionRequired></ThemeVersion>";

    private static string ScreenshotRow(Guid themeId) =>
        $"<ThemeScreenshot><ThemeScreenshotId>{Guid.NewGuid()}</ThemeScreenshotId><ThemeId>{themeId}</ThemeId><ViewName>Main</ViewName><DownloadFileName>s.png</DownloadFileName></ThemeScreenshot>";

    [Fact]
    public void ThemeCataloguesGiveEachThemeItsVersionsAndFolder()
    {
        using var web = StandIns.StartWeb();
        Assert.Null(Theme.GetAllThemes());

        var id = Guid.NewGuid();
        web.Put("www.themecatalog.example/Handlers/ThemesXml.ashx", "<Themes>" + ThemeRow(id, BigBox, "Neon") +
            ThemeVersionRow(id, "1.5", approved: "2024-01-02") +
            ThemeVersionRow(id, "1.6", approved: "2024-02-02", required: "2.0") +
            ThemeVersionRow(id, "1.7") +
            ThemeVersionRow(id, "1.8", rejected: "2024-03-02") +
            ScreenshotRow(id) + "</Themes>");

        var theme = Assert.Single(Theme.GetAllThemes());
        Assert.Equal("Big Box", theme.ThemeType);
        Assert.Equal(Path.Combine(NamingHelper.RootFolder, "Themes", "Neon"), theme.ThemeFolder);
        Assert.True(theme.Liked);
        Assert.Single(theme.Screenshots);
        // 1.6 needs a newer app than 1.0.0, 1.7 awaits approval and 1.8 was rejected.
        Assert.Equal(1.5f, theme.LatestApplicableVersionNumber);
        Assert.Equal(1.6f, theme.LatestVersionNumber);
        // The theme is not installed, so no update is reported even though 1.5 is available.
        Assert.False(theme.HasUpdates);
        theme.Installed = true;
        theme.InstalledVersion = 1.4f;
        // Installed at 1.4, below the applicable 1.5, so an update is now reported.
        Assert.True(theme.HasUpdates);

        // State.Staff is global: with it set, the unapproved 1.7 becomes applicable while the
        // rejected 1.8 stays out. The finally block resets it so later tests see the normal view.
        State.Staff = true;
        try
        {
            Assert.Equal(1.7f, theme.LatestApplicableVersion.Version);
            Assert.True(theme.PendingUpdates);
        }
        finally
        {
            State.Staff = false;
        }

        // A name that climbs out of the Themes folder makes the ThemeFolder getter throw instead
        // of returning a path outside it.
        theme.Name = "../Outside";
        Assert.Throws<InvalidOperationException>(() => theme.ThemeFolder);

        var android = Guid.NewGuid();
        // Android themes come from their own handler address and are read by GetAndroidThemes, not
        // by GetAllThemes.
        web.Put("www.themecatalog.example/Handlers/AndroidThemesXml.ashx", "<Themes>" + ThemeRow(android, Android, "Pocket", credits: false) +
            ThemeVersionRow(android, "2.0", approved: "2024-01-02") + ScreenshotRow(android) + "</Themes>");
        var androidTheme = Assert.Single(Theme.GetAndroidThemes());
        Assert.Equal("Android", androidTheme.ThemeType);
        Assert.Null(androidTheme.Credits);
        Assert.Equal(Path.Combine(NamingHelper.RootFolder, "Themes", "Pocket"), androidTheme.ThemeFolder);
    }
}
