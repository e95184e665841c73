using System.Threading;
using System.Threading.Tasks;

namespace Unbroken.ValtaLor.Plugins.Components.GameDiscovery;

/// <summary>
/// Describes a plugin-owned source of discovered games.
/// </summary>
public interface IGameDiscoverySource : IPluginComponentMetadata
{
    /// <summary>
    /// Every discovery capability below inherits this interface, so each implementation must also
    /// expose this descriptor and the component metadata.
    /// </summary>
    GameDiscoverySourceDescriptor Source { get; }
}

/// <summary>
/// Recognizes whether an application belongs to the source.
/// </summary>
public interface IApplicationRecognitionCapability : IGameDiscoverySource
{
    Task<ApplicationRecognitionResult> RecognizeApplicationAsync(
        ApplicationRecognitionRequest request,
        CancellationToken cancellationToken);
}

/// <summary>
/// Discovers games inside a folder.
/// </summary>
public interface IGameFolderDiscoveryCapability : IGameDiscoverySource
{
    Task<GameFolderDiscoveryResult> DiscoverGamesInFolderAsync(
        GameFolderDiscoveryRequest request,
        CancellationToken cancellationToken);
}

/// <summary>
/// Prepares the details used to import a game.
/// </summary>
public interface IGameImportPreparationCapability : IGameDiscoverySource
{
    Task<GameImportDetails> PrepareGameImportAsync(GameImportRequest request, CancellationToken cancellationToken);
}

/// <summary>
/// Discovers installed games.
/// </summary>
public interface IGameInstalledDiscoveryCapability : IGameDiscoverySource
{
    /// <summary>
    /// Installed and library discovery share the same request and result types.
    /// </summary>
    Task<GameDiscoveryResult> GetInstalledGamesAsync(GameDiscoveryRequest request, CancellationToken cancellationToken);
}

/// <summary>
/// Discovers games owned in the source library.
/// </summary>
public interface IGameLibraryDiscoveryCapability : IGameDiscoverySource
{
    Task<GameDiscoveryResult> GetLibraryGamesAsync(GameDiscoveryRequest request, CancellationToken cancellationToken);
}

/// <summary>
/// Outcome of recognizing an application.
/// </summary>
public enum ApplicationRecognitionOutcome
{
    /// <summary>
    /// Unrecognized is zero, the default outcome. Exclude is a separate answer from it.
    /// </summary>
    Unrecognized,
    Recognized,
    Exclude
}
