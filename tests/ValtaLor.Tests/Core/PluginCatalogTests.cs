/*
 * Tests how Plugin reads a catalogue XML file of plugin and version rows and joins it with
 * manifests found under the app's Plugins folder. From these it picks installed, applicable and
 * latest versions. PluginRow and VersionRow build the XML rows, leaving unset dates and
 * requirements as empty elements. The second test covers saving and loading a single manifest
 * file, including an unreadable file and a path that can't be written.
 */
using Unbroken.ValtaLor;
using Unbroken.ValtaLor.Plugins;

namespace ValtaLor.Tests.Core;

[Collection("Core")]
public class PluginCatalogTests
{
    /// <summary>
    /// The OS-family id written into every plugin row; the catalogue test expects it to read back
    /// as the family name Windows.
    /// </summary>
    private const string Windows = "28FF97D0-4FB6-4C1C-8F5F-138081CEE04F";

    internal static string PluginRow(Guid id, string name, string supportUrl, string sourceCodeUrl) =>
        $"<Plugin><PluginId>{id}</PluginId><UserId>1</UserId><Name>{name}</Name><Developer>Dev</Developer><Brief>B</Brief>" +
        $"<Description>D</Description><RequiredOsFamily>{Windows}</RequiredOsFamily><Credits>C</Credits><DateAdded>2024-01-01</DateAdded>" +
        $"<SupportUrl>{supportUrl}</SupportUrl><SourceCodeUrl>{sourceCodeUrl}</SourceCodeUrl><Popularity>5</Popularity></Plugin>";

    /// <summary>
    /// Each call makes a new PluginVersionId. approved, rejected and required default to empty
    /// elements.
    /// </summary>
    internal static string VersionRow(Guid pluginId, string version, string added, string approved = "", string rejected = "", string required = "") =>
        $"<PluginVersion><PluginVersionId>{Guid.NewGuid()}</PluginVersionId><PluginId>{pluginId}</PluginId><Version>{version}</Version>" +
        $"<Changes>changes {version}</Changes><DownloadFileName>{version}.zip</DownloadFileName><DateAdded>{added}</DateAdded>" +
        $"<DateApproved>{approved}</DateApproved><DateRejected>{rejected}</DateRejected><AppVersionRequired>{required}</AppVersionRequired></PluginVersion>";

    [Fact]
    public void LocalCatalogueMarksInstalledPluginsAndFindsTheirUpdates()
    {
        var installed = Guid.NewGuid();
        var other = Guid.NewGuid();
        // installed has versions 1.0 and 1.1 approved and 1.2 rejected. other has 3.0 approved and
        // 2.0 rejected.
        var catalogue = Path.GetTempFileName();
        File.WriteAllText(catalogue, "<Plugins>" +
            PluginRow(installed, "Installed One", "https://support.example/1", "https://source.example/1") +
            PluginRow(other, "Other One", "https://support.example/2", "https://source.example/2") +
            VersionRow(installed, "1.0", "2024-01-01", approved: "2024-01-02") +
            VersionRow(installed, "1.1", "2024-02-01", approved: "2024-02-02", required: "2.0") +
            VersionRow(installed, "1.2", "2024-03-01", rejected: "2024-03-02") +
            VersionRow(other, "3.0", "2024-01-01", approved: "2024-01-02", required: "1.0.5") +
            VersionRow(other, "2.0", "2023-01-01", rejected: "2023-01-02", required: "2") +
            "</Plugins>");

        // A manifest in a Test- folder under the app's Plugins folder is what lets GetAllPlugins
        // report installed as installed. The new Guid keeps the folder name from clashing with any
        // other folder there.
        var manifestFolder = Path.Combine(NamingHelper.RootFolder, "Plugins", "Test-" + installed);
        Directory.CreateDirectory(manifestFolder);
        try
        {
            var local = new Plugin { PluginId = installed, Name = "Installed One", InstalledVersion = "0.9", Popularity = 99 };
            // SaveManifest returns null on success. The manifest's installed version, 0.9, is the
            // one the catalogue plugin is expected to report.
            Assert.Null(local.SaveManifest(Path.Combine(manifestFolder, "manifest.json")));

            // Keying by PluginId lets each plugin be looked up whatever its order in the
            // catalogue.
            var plugins = Plugin.GetAllPlugins(catalogue).ToDictionary(p => p.PluginId);

            var plugin = plugins[installed];
            Assert.Equal(Plugin.InstallationState.Installed, plugin.InstallState);
            Assert.Equal("0.9", plugin.InstalledVersion);
            Assert.Equal("Windows", plugin.OperatingSystemFamily);
            Assert.Equal("https://source.example/1", plugin.SourceCodeUrl);
            Assert.Equal("https://support.example/1", plugin.SupportUrl);
            // 1.1 needs a newer app than 1.0.0 and 1.2 was rejected.
            Assert.Equal("1.0", plugin.LatestApplicableVersionString);
            // LatestVersionString ignores the app requirement, so it is 1.1, while the applicable
            // version is 1.0. Because 1.0 is above the installed 0.9, HasUpdates is true.
            Assert.Equal("1.1", plugin.LatestVersionString);
            Assert.True(plugin.HasUpdates);

            // The app's 1.0.0 has patch 0, which ranks above every numbered patch of 1.0.
            var otherPlugin = plugins[other];
            // other has no manifest, so it counts as not installed and reports no updates.
            Assert.False(otherPlugin.Installed);
            Assert.False(otherPlugin.HasUpdates);
            Assert.False(otherPlugin.Versions.Single(v => v.Version == "3.0").RequiresNewerVersion);
            // A requirement with only a major number can't be compared, so it isn't flagged.
            Assert.False(otherPlugin.Versions.Single(v => v.Version == "2.0").RequiresNewerVersion);
        }
        finally
        {
            // Both removals are in finally, so a failed assertion leaves no Test- folder under the
            // app's Plugins folder and no catalogue file.
            Directory.Delete(manifestFolder, true);
            File.Delete(catalogue);
        }
    }

    [Fact]
    public void ManifestKeepsOnlyItsOwnFieldsAndAnUnreadableOneGivesNull()
    {
        var file = Path.GetTempFileName();
        try
        {
            // Popularity and Identified are set here to show that neither survives a save and
            // load, and GetManifest leaves Popularity out.
            var plugin = new Plugin { PluginId = Guid.NewGuid(), Name = "P", InstalledVersion = "2.1", Popularity = 7, Identified = true };
            Assert.DoesNotContain("Popularity", plugin.GetManifest());
            Assert.Null(plugin.SaveManifest(file));

            var read = Plugin.GetFromManifest(file);
            Assert.Equal(plugin.PluginId, read.PluginId);
            Assert.Equal("2.1", read.InstalledVersion);
            // Popularity reads back as 0 and Identified as false, since the manifest did not keep
            // them.
            Assert.Equal(0, read.Popularity);
            Assert.False(read.Identified);
            // Installed but not matched to the catalogue: no update is reported.
            Assert.False(read.HasUpdates);

            // Malformed JSON makes GetFromManifest return null instead of throwing.
            File.WriteAllText(file, "{ not json");
            Assert.Null(Plugin.GetFromManifest(file));
            // The temporary path is a file, so no folder can be made under it, and SaveManifest
            // returns a non-null failure result.
            Assert.NotNull(plugin.SaveManifest(Path.Combine(file, "no-such-folder", "manifest.json")));
        }
        finally
        {
            File.Delete(file);
        }
    }
}
