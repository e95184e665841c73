/*
 * Holds one media entry's CRC, file extension and media type.
 */
namespace Unbroken.ValtaLor.Search.EmuMovies
{
    public class Media
    {
        public uint Crc { get; set; }
        public string FileExtension { get; set; }
        public string MediaType { get; set; }
    }
}
