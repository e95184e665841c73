/*
 * Names one document file for a platform, held as three settable strings.
 */
namespace Unbroken.ValtaLor.Plugins.Data;

public interface IPlatformDocument
{
    string Name { get; set; }
    string FilePath { get; set; }
    string Platform { get; set; }
}
