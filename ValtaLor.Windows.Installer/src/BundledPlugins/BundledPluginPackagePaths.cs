namespace ValtaLor.BundledPlugins;

/// <summary>
/// Where the installer embeds the bundled plug-in archives (the build embeds them under this path).
/// </summary>
public static class BundledPluginPackagePaths
{
    public const string OfficialPluginResourceFolder = "Files\\Plugins\\";

    public static string GetSpecificOfficialPluginResourcePath(string archiveFileName)
        => OfficialPluginResourceFolder + archiveFileName;
}
