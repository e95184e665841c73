/*
 * These tests check the plug-in SDK's base behaviour with no web run: EmulatorPlugin's default
 * RemoveSave and IsUpdateAvailable, and update decisions by version label. They also cover
 * PluginConfigurationForm in its flat mode (dictionary handler) and scoped mode (load, submit and
 * validate callbacks), how PluginConfigurationValues falls back from a scope to unscoped values
 * and form defaults, and the argument guards in SDK constructors.
 */
using Unbroken.ValtaLor.Plugins;
using Unbroken.ValtaLor.Plugins.Capabilities.Configuration;
using Unbroken.ValtaLor.Plugins.Components.Emulators;
using Unbroken.ValtaLor.Plugins.Data;
using Unbroken.ValtaLor.Plugins.Models.Actions;
using Unbroken.ValtaLor.Plugins.Models.Diagnostics;
using Unbroken.ValtaLor.Plugins.Models.Forms;

namespace ValtaLor.Tests.Sdk;

public class SdkTests
{
    /// <summary>
    /// It reports the same installed version for any path and offers each label as both id and
    /// label, in the given order. The null-forgiving operator lets a null current version reach the
    /// base class.
    /// </summary>
    private sealed class VersionedPlugin(string? installed, params string[] labels) : EmulatorPlugin
    {
        public override string EmulatorName => "Test";
        public override IEnumerable<IEmulator> GetApplicableEmulators(IEnumerable<IEmulator> emulators) => emulators;
        public override string GetCurrentVersion(string applicationPath) => installed!;
        public override IEnumerable<EmulatorControllerVersion> GetInstallableVersions() =>
            labels.Select(l => new EmulatorControllerVersion(l, l));
        public override EmulatorInstallResponse InstallEmulator(InstallEmulatorArgs args) => throw new NotSupportedException();
        public override EmulatorSupportResponse IsPlatformSupported(string platform) => new(true, true);
    }

    [Fact]
    public void RemoveSave_DeletesTheSaveFile_AndTreatsANullSaveAsSuccess()
    {
        // GetTempFileName creates the file, so its deletion can be checked.
        var file = Path.GetTempFileName();
        var plugin = new VersionedPlugin("1.0");

        Assert.True(plugin.RemoveSave(new GameSaveGame { FileLocation = file }).WasSuccess);
        Assert.False(File.Exists(file));
        Assert.True(plugin.RemoveSave(null!).WasSuccess);
    }

    [Fact]
    public void IsUpdateAvailable_ComparesTheFirstLabelIgnoringCase_AndReportsAnUpdateForAnUnknownPath()
    {
        // "v1.3" and the first label "V1.3" are equal ignoring case, so there is no update. The
        // offered version is the first label, and the later "v1.2" is ignored.
        Assert.False(new VersionedPlugin("v1.3", "V1.3", "v1.2").IsUpdateAvailable("emu.exe", out var offered));
        Assert.Equal("V1.3", offered.Label);
        // Different labels mean an update, and so does a null current version. A null path reports
        // an update even when the labels match.
        Assert.True(new VersionedPlugin("1.2", "1.3").IsUpdateAvailable("emu.exe", out _));
        Assert.True(new VersionedPlugin(null, "1.3").IsUpdateAvailable("emu.exe", out _));
        Assert.True(new VersionedPlugin("1.3", "1.3").IsUpdateAvailable((string)null!, out _));
    }

    [Fact]
    public void UpdateDecision_ByVersionLabel()
    {
        // Releases are given newest first, each as id then label.
        var releases = new[] { new EmulatorRelease("b", "v1.3"), new EmulatorRelease("a", "v1.2") };

        var same = EmulatorUpdateCheckResult.CreateUsingVersionLabelComparison(EmulatorInstalledVersion.Known("V1.3"), releases);
        Assert.False(same.IsUpdateAvailable);
        Assert.Equal(EmulatorVersionRelation.Equivalent, same.VersionRelation);

        var older = EmulatorUpdateCheckResult.CreateUsingVersionLabelComparison(EmulatorInstalledVersion.Known("v1.2"), releases);
        Assert.True(older.IsUpdateAvailable);
        Assert.Equal("v1.3", older.TargetVersion!.Label);
        // Labels are compared only for equality, so v1.2 against v1.3 gives an update with
        // relation Unknown rather than Older.
        Assert.Equal(EmulatorVersionRelation.Unknown, older.VersionRelation);

        Assert.True(EmulatorUpdateCheckResult.CreateUsingVersionLabelComparison(EmulatorInstalledVersion.Unknown, releases).IsUpdateAvailable);
        // With no releases there is nothing to move to, so no update is reported.
        Assert.False(EmulatorUpdateCheckResult.CreateUsingVersionLabelComparison(EmulatorInstalledVersion.Known("v1.2"), null).IsUpdateAvailable);
    }

    /// <summary>
    /// A single text field with a default value; the form and the resolved-view tests share it.
    /// </summary>
    private static readonly PluginFormDefinition Form = new(new[]
    {
        new PluginFormField("path", "Path", PluginFormFieldType.Text, defaultValue: "C:\\Games"),
    });

    [Fact]
    public async Task ConfigurationForm_FlatAndScopedModes()
    {
        IReadOnlyDictionary<string, string>? submitted = null;
        // In flat mode the handler gets a plain dictionary, there are no stored values to load,
        // and submitting PluginConfigurationValues throws.
        var flat = new PluginConfigurationForm("flat", "Flat", Form, (values, _) =>
        {
            submitted = values;
            return Task.FromResult(new PluginFormResult(true));
        });
        Assert.True((await flat.SubmitAsync(new Dictionary<string, string> { ["path"] = "D:\\" }, default)).Succeeded);
        Assert.Equal("D:\\", submitted!["path"]);
        Assert.Null(await flat.LoadValuesAsync(default));
        await Assert.ThrowsAsync<InvalidOperationException>(() => flat.SubmitValuesAsync(new PluginConfigurationValues(), default));

        var stored = new PluginConfigurationValues();
        // In scoped mode submit succeeds only if "path" is set for the SNES scope, validation
        // needs a non-empty path, and the dictionary submit throws.
        var scoped = new PluginConfigurationForm("scoped", new("Scoped"), Form,
            _ => Task.FromResult(stored),
            (values, _) => Task.FromResult(new PluginFormResult(values.HasValue("path", "SNES"))),
            values => new PluginFormResult(values.GetString("path").Length > 0));
        var loaded = await scoped.LoadValuesAsync(default);
        Assert.Same(stored, loaded);
        loaded!.SetValue("path", "E:\\Snes", "SNES");
        Assert.True((await scoped.SubmitValuesAsync(loaded, default)).Succeeded);
        // NES has no value of its own and there is no unscoped value, so the view gives the form
        // default "C:\Games", which passes validation.
        Assert.True(scoped.ValidateValues(loaded.Resolve("NES", Form)).Succeeded);
        await Assert.ThrowsAsync<InvalidOperationException>(() => scoped.SubmitAsync(new Dictionary<string, string>(), default));
    }

    [Fact]
    public void ConfigurationValues_ScopesFallBackToTheUnscopedValues()
    {
        var values = new PluginConfigurationValues();
        values.SetValue("path", "C:\\All");
        // "Path" sets the same key as "path", and scope "snes" matches "SNES", so keys and scopes
        // ignore case.
        values.SetValue("Path", "C:\\Snes", "snes");

        Assert.Equal("C:\\Snes", values.GetValue("path", "SNES"));
        Assert.Equal("C:\\All", values.GetValue("path", "NES"));
        Assert.Equal(string.Empty, values.GetValue("path", "NES", inherit: false));
        // HasValue looks only at the scope's own value, even though an unscoped value exists.
        Assert.False(values.HasValue("path", "NES"));

        // The view was built before the unscoped value was cleared, yet it then gives the form
        // default rather than "C:\All".
        var view = values.Resolve("NES", Form);
        values.SetValue("path", null);
        Assert.Equal("C:\\Games", view.GetString("path"));
        // Scopes lists the scope as first written, in lower case.
        Assert.Equal(new[] { "snes" }, values.Scopes);
    }

    [Fact]
    public void ContractGuards_RejectBadInput()
    {
        // A blank executable, empty Arguments, an undefined presentation value 9, a blank gameId,
        // a blank fourth release argument and an empty known version are all rejected.
        Assert.Throws<ArgumentException>(() => new ActionPlan(" "));
        Assert.Throws<ArgumentException>(() => new ActionPlan("game.exe") { Arguments = "" });
        Assert.Throws<ArgumentOutOfRangeException>(() => new PreparedAction(new ActionPlan("game.exe"), (ActionPresentation)9));
        Assert.Throws<ArgumentException>(() => new Diagnostic("code", DiagnosticSeverity.Error, "message", gameId: " "));
        Assert.Throws<ArgumentException>(() => new EmulatorRelease("id", "label", null, " "));
        Assert.Throws<ArgumentException>(() => EmulatorInstalledVersion.Known(""));
        // Field keys that differ only in case count as duplicates.
        Assert.Throws<ArgumentException>(() => new PluginFormDefinition(new[]
        {
            new PluginFormField("Name", "A", PluginFormFieldType.Text),
            new PluginFormField("name", "B", PluginFormFieldType.Text),
        }));
        // A scoped form is refused when it has a Secret field and a null validator.
        Assert.Throws<ArgumentException>(() => new PluginConfigurationForm("id", new("Name"),
            new PluginFormDefinition(new[] { new PluginFormField("key", "Key", PluginFormFieldType.Secret) }),
            _ => Task.FromResult(new PluginConfigurationValues()), (_, _) => Task.FromResult(new PluginFormResult(true)), null));
    }
}
