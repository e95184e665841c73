/*
 * Provides a fixed catalog of media kinds, each pairing a key name with a display label, a
 * supported flag, a broad category and, for supported images, an image type. The catalog is a
 * private static dictionary that is filled on the first read of Types and reused afterwards.
 * GetMediaType is the public way in: it returns the shared entry for a key, or null when the key
 * is absent. ToString yields the display label, so an entry can be shown directly wherever it is
 * turned into text.
 */
using System.Collections.Generic;

namespace Unbroken.ValtaLor.Search.EmuMovies
{
    public class EmuMoviesMediaType
        {
            /// <summary>
            /// Broad category used to group entries. In the catalog below, only Image entries
            /// marked supported are given an ImageType.
            /// </summary>
            public enum EmuMoviesGeneralType
            {
                Image,
                Manual,
                Music,
                Video,
                VideoTheme
            }

            /// <summary>
            /// imageType is optional and stays null when omitted, which is how every non-image
            /// entry and every unsupported image entry in the catalog is built.
            /// </summary>
            public EmuMoviesMediaType(string name, string friendlyName, bool supported, EmuMoviesGeneralType generalType, string imageType = null)
            {
                Name = name;
                FriendlyName = friendlyName;
                Supported = supported;
                GeneralType = generalType;
                ImageType = imageType;
            }


            public EmuMoviesGeneralType GeneralType { get; set; }
            public string FriendlyName { get; set; }
            /// <summary>
            /// Name is the catalog key, and each entry's Name matches the key it is stored under.
            /// </summary>
            public string Name { get; set; }
            /// <summary>
            /// Supported is a plain flag on each entry. The catalog sets it false for the block
            /// marked Unsupported and also for Video_System_Intro_MP4.
            /// </summary>
            public bool Supported { get; set; }

            public string ImageType { get; set; }
            #region Types

            /// <summary>
            /// Backing field for the lazily built catalog, null until Types is first read.
            /// </summary>
            static Dictionary<string, EmuMoviesMediaType> types;

            static Dictionary<string, EmuMoviesMediaType> Types
            {
                get
                {

                    // After the first build, every read returns the same dictionary and the same
                    // entry objects. Properties changed on an object returned by GetMediaType are
                    // therefore seen by all later callers.
                    if (types != null) return types;

                    // Keys must stay unique, because Dictionary.Add throws ArgumentException on a
                    // repeated key, and that would surface on the first lookup.
                    types = new Dictionary<string, EmuMoviesMediaType>();

                    types.Add("Advert", new EmuMoviesMediaType("Advert", "Advertisement Flyer - Front", true, EmuMoviesGeneralType.Image, "Advertisement Flyer - Front"));
                    types.Add("Cabinet", new EmuMoviesMediaType("Cabinet", "Arcade - Cabinet", true, EmuMoviesGeneralType.Image, "Arcade - Cabinet"));
                    types.Add("PCB", new EmuMoviesMediaType("PCB", "Arcade - Circuit Board", true, EmuMoviesGeneralType.Image, "Arcade - Circuit Board"));
                    types.Add("CP", new EmuMoviesMediaType("CP", "Arcade - Control Panel", true, EmuMoviesGeneralType.Image, "Arcade - Control Panel"));
                    types.Add("Controls", new EmuMoviesMediaType("Controls", "Arcade - Controls Information", true, EmuMoviesGeneralType.Image, "Arcade - Controls Information"));
                    types.Add("Marquee", new EmuMoviesMediaType("Marquee", "Arcade - Marquee", true, EmuMoviesGeneralType.Image, "Arcade - Marquee"));
                    types.Add("Banner", new EmuMoviesMediaType("Banner", "Banner", true, EmuMoviesGeneralType.Image, "Banner"));
                    types.Add("Box", new EmuMoviesMediaType("Box", "Box - Front", true, EmuMoviesGeneralType.Image, "Box - Front"));
                    types.Add("BoxBack", new EmuMoviesMediaType("BoxBack", "Box - Back", true, EmuMoviesGeneralType.Image, "Box - Back"));
                    types.Add("Box_3D", new EmuMoviesMediaType("Box_3D", "Box - 3D", true, EmuMoviesGeneralType.Image, "Box - 3D"));
                    types.Add("Box_Spine", new EmuMoviesMediaType("Box_Spine", "Box - Spine", true, EmuMoviesGeneralType.Image, "Box - Spine"));
                    types.Add("Box_Full", new EmuMoviesMediaType("Box_Full", "Box - Full", true, EmuMoviesGeneralType.Image, "Box - Full"));
                    types.Add("Cart", new EmuMoviesMediaType("Cart", "Cart - Front", true, EmuMoviesGeneralType.Image, "Cart - Front"));
                    types.Add("Cart_3D", new EmuMoviesMediaType("Cart_3D", "Cart - 3D", true, EmuMoviesGeneralType.Image, "Cart - 3D"));
                    types.Add("Logos", new EmuMoviesMediaType("Logos", "Clear Logo", true, EmuMoviesGeneralType.Image, "Clear Logo"));
                    // CD and the following Disc have different labels but the same ImageType of
                    // Disc, so grouping entries by ImageType merges the two keys.
                    types.Add("CD", new EmuMoviesMediaType("CD", "Compact Disc (CD)", true, EmuMoviesGeneralType.Image, "Disc"));
                    types.Add("Disc", new EmuMoviesMediaType("Disc", "Floppy Disk", true, EmuMoviesGeneralType.Image, "Disc"));
                    types.Add("Background", new EmuMoviesMediaType("Background", "Fanart - Background", true, EmuMoviesGeneralType.Image, "Fanart - Background"));
                    types.Add("GameOver", new EmuMoviesMediaType("GameOver", "Screenshot - Game Over", true, EmuMoviesGeneralType.Image, "Screenshot - Game Over"));
                    types.Add("Snap", new EmuMoviesMediaType("Snap", "Screenshot - Gameplay", true, EmuMoviesGeneralType.Image, "Screenshot - Gameplay"));
                    types.Add("Select", new EmuMoviesMediaType("Select", "Screenshot - Game Select", true, EmuMoviesGeneralType.Image, "Screenshot - Game Select"));
                    types.Add("Title", new EmuMoviesMediaType("Title", "Screenshot - Game Title", true, EmuMoviesGeneralType.Image, "Screenshot - Game Title"));
                    types.Add("Score", new EmuMoviesMediaType("Score", "Screenshot - High Scores", true, EmuMoviesGeneralType.Image, "Screenshot - High Scores"));

                    // From here on no ImageType is passed, so these Manual, Music, Video and
                    // unsupported entries keep it null.
                    types.Add("Manual", new EmuMoviesMediaType("Manual", "Manual", true, EmuMoviesGeneralType.Manual));
                    types.Add("Music", new EmuMoviesMediaType("Music", "Music", true, EmuMoviesGeneralType.Music));
                    types.Add("Video_MP4", new EmuMoviesMediaType("Video_MP4", "Video - Gameplay (Low Quality)", true, EmuMoviesGeneralType.Video));
                    types.Add("Video_MP4_HI_QUAL", new EmuMoviesMediaType("Video_MP4_HI_QUAL", "Video - Gameplay (High Quality)", true, EmuMoviesGeneralType.Video));
                    types.Add("Video_MP4_HD", new EmuMoviesMediaType("Video_MP4_HD", "Video - HD Gameplay (Highest Quality)", true, EmuMoviesGeneralType.Video));
                    types.Add("Video_Themes_MP4", new EmuMoviesMediaType("Video_Themes_MP4", "Video - Theme", true, EmuMoviesGeneralType.VideoTheme));
                    // Listed with the gameplay videos but flagged unsupported.
                    types.Add("Video_System_Intro_MP4", new EmuMoviesMediaType("Video_System_Intro_MP4", "Video - Platform", false, EmuMoviesGeneralType.Video));

                    // Unsupported
                    types.Add("Artwork", new EmuMoviesMediaType("Artwork", "Bezel", false, EmuMoviesGeneralType.Image));
                    types.Add("Artwork_Preview", new EmuMoviesMediaType("Artwork_Preview", "Bezel Preview", false, EmuMoviesGeneralType.Image));
                    types.Add("CartTop", new EmuMoviesMediaType("CartTop", "Cart - Top", false, EmuMoviesGeneralType.Image));
                    types.Add("Icon", new EmuMoviesMediaType("Icon", "Icon", false, EmuMoviesGeneralType.Image));
                    types.Add("Map", new EmuMoviesMediaType("Map", "Map", false, EmuMoviesGeneralType.Image));
                    types.Add("Overlay", new EmuMoviesMediaType("Overlay", "Arcade - Controller Overlay", false, EmuMoviesGeneralType.Image));
                    types.Add("Samples", new EmuMoviesMediaType("Samples", "Samples", false, EmuMoviesGeneralType.Image));
                    types.Add("Video_Advert_MP4", new EmuMoviesMediaType("Video_Advert_MP4", "Advertisement Video", false, EmuMoviesGeneralType.Video));
                    types.Add("Video_Database_MP4", new EmuMoviesMediaType("Video_Database_MP4", "Database Video?", false, EmuMoviesGeneralType.Video));
                    types.Add("Video_F4V", new EmuMoviesMediaType("Video_F4V", "F4V Video", false, EmuMoviesGeneralType.Video));
                    types.Add("Video_Review_MP4", new EmuMoviesMediaType("Video_Review_MP4", "Review Video", false, EmuMoviesGeneralType.Video));
                    return types;
                }
            }

            #endregion


            /// <summary>
            /// Lookup is exact and case-sensitive, because the dictionary uses the default string
            /// comparer. For example, "box" returns null while "Box" returns the Box - Front entry.
            /// A null name makes ContainsKey throw ArgumentNullException instead of returning null.
            /// </summary>
            public static EmuMoviesMediaType GetMediaType(string name)
            {
                if (!Types.ContainsKey(name))
                    return null;

                return Types[name];
            }
            /// <summary>
            /// Returns the display label, for example "Box - Front" for Box, so list controls and
            /// string formatting show the friendly text instead of the key.
            /// </summary>
            public override string ToString()
            {
                return FriendlyName;
            }
        }
    }
