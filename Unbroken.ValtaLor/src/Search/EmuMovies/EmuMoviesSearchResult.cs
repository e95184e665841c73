/*
 * Holds one found media item: its kind, download address, checksum text and the search that
 * produced it.
 */
namespace Unbroken.ValtaLor.Search.EmuMovies
{
    public class EmuMoviesSearchResult
        {
            public EmuMoviesMediaType MediaType { get; set; }
            public string DownloadUrl { get; set; }
            public string Crc { get; set; }
            public EmuMoviesSearchValue SearchParameter { get; set; }
        }
    }
