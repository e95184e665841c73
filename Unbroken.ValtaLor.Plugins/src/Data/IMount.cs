/*
 * Holds one mount for a game, keyed by a read-only GameId, with a single-char DriveLetter plus
 * path and type strings.
 */
namespace Unbroken.ValtaLor.Plugins.Data;

public interface IMount
{
    string GameId { get; }
    char DriveLetter { get; set; }
    string Filesystem { get; set; }
    string MountType { get; set; }
    string Path { get; set; }
    string Type { get; set; }
}
