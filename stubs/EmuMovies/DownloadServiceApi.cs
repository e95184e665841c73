// Stand-in for the EmuMovies media service's client (DownloadServiceApi), which can't be had here.
// It answers from a local media folder named by the EMUMOVIES_MEDIA_FOLDER setting (environment
// variable), laid out as the service's files are: <platform>/<media type>/<game file name>.<ext>.
// Platform theme videos are the files of each platform's Video_Platforms_MP4 folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Hashing;
using System.Linq;

namespace Unbroken.ValtaLor.Search.EmuMovies
{
    public class DownloadServiceApi
    {
        private const string ThemeVideoFolder = "Video_Platforms_MP4";

        private static string MediaFolder => Environment.GetEnvironmentVariable("EMUMOVIES_MEDIA_FOLDER");

        /// <summary>
        /// Succeeds for any non-blank credentials while the media folder can be reached.
        /// </summary>
        public bool Login(string user, string password, string apiKey)
        {
            return !string.IsNullOrWhiteSpace(user) && !string.IsNullOrWhiteSpace(password) && Directory.Exists(MediaFolder);
        }

        /// <summary>
        /// One platform per folder, with its media-type folders; null when the folder can't be reached.
        /// </summary>
        public Platform[] GetPlatforms(string user, string password)
        {
            if (!Directory.Exists(MediaFolder))
            {
                return null;
            }

            return Directory.GetDirectories(MediaFolder).OrderBy(d => d, StringComparer.Ordinal).Select(d => new Platform
            {
                Name = Path.GetFileName(d),
                MediaTypes = Directory.GetDirectories(d).Select(Path.GetFileName).OrderBy(t => t, StringComparer.Ordinal).ToArray()
            }).ToArray();
        }

        /// <summary>
        /// The platform's files by base name, each with its CRC-32, extension and media type; null
        /// for a platform the folder doesn't hold.
        /// </summary>
        public Dictionary<string, List<Media>> GetMediaForPlatform(string user, string password, string platformName)
        {
            var platformFolder = Path.Combine(MediaFolder ?? string.Empty, platformName ?? string.Empty);
            if (string.IsNullOrEmpty(MediaFolder) || string.IsNullOrWhiteSpace(platformName) || !Directory.Exists(platformFolder))
            {
                return null;
            }

            var media = new Dictionary<string, List<Media>>();
            foreach (var typeFolder in Directory.GetDirectories(platformFolder))
            {
                foreach (var file in Directory.GetFiles(typeFolder))
                {
                    var key = Path.GetFileNameWithoutExtension(file);
                    if (!media.TryGetValue(key, out var list))
                    {
                        media[key] = list = new List<Media>();
                    }

                    list.Add(new Media
                    {
                        Crc = Crc32.HashToUInt32(File.ReadAllBytes(file)),
                        FileExtension = Path.GetExtension(file),
                        MediaType = Path.GetFileName(typeFolder)
                    });
                }
            }

            return media;
        }

        /// <summary>
        /// Every platform's theme videos; null when the folder can't be reached.
        /// </summary>
        public PlatformThemeVideo[] GetPlatformThemeVideos(string user, string password)
        {
            return GetPlatforms(user, password)?
                .Where(p => p.MediaTypes.Contains(ThemeVideoFolder))
                .SelectMany(p => Directory.GetFiles(Path.Combine(MediaFolder, p.Name, ThemeVideoFolder))
                    .Select(f => new PlatformThemeVideo { Platform = p.Name, VideoFileName = Path.GetFileName(f) }))
                .ToArray();
        }
    }
}
