/*
 * An immutable record of an image file path with its image type and region, stored exactly as
 * given.
 */
namespace Unbroken.ValtaLor.Plugins.Data;

public class ImageDetails(string filePath, string imageType, string region)
{
    public string FilePath { get; } = filePath;
    public string ImageType { get; } = imageType;
    public string Region { get; } = region;
}
