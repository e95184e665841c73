/*
 * Maps a media type to a folder path for a platform, all as strings.
 */
namespace Unbroken.ValtaLor.Plugins.Data;

public interface IPlatformFolder
{
    string MediaType { get; set; }
    string FolderPath { get; set; }
    string Platform { get; set; }
}
