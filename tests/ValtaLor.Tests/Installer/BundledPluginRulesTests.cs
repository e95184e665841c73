using Unbroken.ValtaLor.Windows.Plugins;
using ValtaLor.BundledPlugins;

namespace ValtaLor.Tests.Installer;

public class BundledPluginRulesTests
{
    private static ValtaLorSemanticVersion V(string text) => ValtaLorSemanticVersion.Parse(text, "Test version");

    [Fact]
    public void SemanticVersion_ComparesNumbersAndPrereleases()
    {
        Assert.True(V("1.10.0").CompareTo(V("1.9.0")) > 0);
        Assert.True(V("2.0.0-beta").CompareTo(V("2.0.0")) < 0);
        Assert.True(V("2.0.0-beta.2").CompareTo(V("2.0.0-beta.10")) < 0);
        Assert.True(V("2.0.0-2").CompareTo(V("2.0.0-beta")) < 0);
        Assert.Equal(0, V("2.0.0+build.5").CompareTo(V("2.0.0")));
    }

    [Fact]
    public void SemanticVersion_RejectsMalformedText()
    {
        foreach (var text in new[] { "", "1.0", "1.0.0.0", "1.x.0", "-1.0.0", "1.0.0-" })
            Assert.False(ValtaLorSemanticVersion.TryParse(text, out _), text);
        Assert.Throws<FormatException>(() => V("13.22"));
    }

    [Fact]
    public void Schema2Manifest_NeedsARequiredVersionAndItsFiles_AllPresent()
    {
        var manifest = new PluginManifest { Name = "Sample", SchemaVersion = 2, RequiredApplicationVersion = "1.0.0", Files = ["Sample.dll", "lib/Helper.dll"] };
        BundledPluginManifest.ValidateV2(manifest);
        BundledPluginManifest.RequireFiles(manifest, ["Sample.dll", "lib\\Helper.dll", "extra.txt"]);
        Assert.Throws<InvalidDataException>(() => BundledPluginManifest.RequireFiles(manifest, ["Sample.dll"]));

        Assert.True(BundledPluginManifest.IsCompatible(manifest, "1.0.1"));
        Assert.False(BundledPluginManifest.IsCompatible(manifest, "1.0.0-rc.1"));

        foreach (var files in new List<string>?[] { null, [], [" "] })
            Assert.Throws<InvalidDataException>(() => BundledPluginManifest.ValidateV2(new PluginManifest { RequiredApplicationVersion = "1.0.0", Files = files }));
        Assert.Throws<InvalidDataException>(() => BundledPluginManifest.ValidateV2(new PluginManifest { Files = ["Sample.dll"] }));
    }
}
