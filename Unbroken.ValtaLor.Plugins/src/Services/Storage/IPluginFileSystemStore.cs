/*
 * Exposes a single root directory path for file storage.
 */
namespace Unbroken.ValtaLor.Plugins.Services.Storage;

public interface IPluginFileSystemStore
{
    string RootDirectory { get; }
}
