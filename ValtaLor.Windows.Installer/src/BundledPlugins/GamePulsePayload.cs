namespace ValtaLor.BundledPlugins;

/// <summary>
/// The files an installed Game Pulse folder must hold.
/// </summary>
public static class GamePulsePayload
{
    public const string ExecutableName = "ValtaLor.GamePulse.exe";

    /// <summary>
    /// Throws DirectoryNotFoundException when the folder is absent and InvalidDataException when its
    /// executable is missing.
    /// </summary>
    public static void RequireDirectory(string path)
    {
        if (!Directory.Exists(path))
            throw new DirectoryNotFoundException($"Game Pulse folder '{path}' was not found.");
        if (!File.Exists(Path.Combine(path, ExecutableName)))
            throw new InvalidDataException($"Game Pulse folder '{path}' has no {ExecutableName}.");
    }
}
