/*
 * Downloads the theme catalog as XML and builds Theme objects with their versions and screenshots.
 * Each loader reads the XML into a DataSet and keys themes by their ThemeId text. It then attaches
 * each version and screenshot row to its parent, flagging versions whose required app version is
 * newer than State.Version. The version-related properties filter Versions one way for staff and
 * another way for everyone else, based on State.Staff. ThemeType maps five fixed ids to labels,
 * and ThemeFolder turns that label into a folder under NamingHelper.RootFolder, refusing names
 * that resolve outside it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;

namespace Unbroken.ValtaLor.Themes
{
    /// <summary>
    /// None of the auto-properties raise PropertyChanged; callers must call OnPropertyChanged
    /// themselves.
    /// </summary>
    public class Theme : INotifyPropertyChanged
    {
        public Guid ThemeId { get; set; }
        public int UserId { get; set; }
        public Guid ThemeTypeId { get; set; }
        public string Name { get; set; }
        public string Developer { get; set; }
        public string Description { get; set; }
        public string Requirements { get; set; }
        public string Credits { get; set; }
        public bool SixteenByNineOnly { get; set; }
        public bool FourByThreeOnly { get; set; }
        public bool TwentyOneByNineOnly { get; set; }
        public bool NineBySixteenOnly { get; set; }
        public string PreviewVideoFileName { get; set; }
        public DateTime DateAdded { get; set; }

        /// <summary>
        /// When Versions is null, the version-number properties return 0 and the version and
        /// changes properties return null. Both loaders set an empty list.
        /// </summary>
        public IList<ThemeVersion> Versions { get; set; }

        /// <summary>
        /// HasUpdates only reports updates when both Installed and Identified are true; the loaders
        /// set Identified but never Installed.
        /// </summary>
        public bool Installed { get; set; }
        public bool Identified { get; set; }
        /// <summary>
        /// A null value on an installed, identified theme makes HasUpdates return true.
        /// </summary>
        public float? InstalledVersion { get; set; }
        public string SupportUrl { get; set; }

        public int Popularity { get; set; }

        // This will be set directly from the XML
        public bool Liked { get; set; }

        public IList<ThemeScreenshot> Screenshots { get; set; }

        /// <summary>
        /// Two-way mapping between ThemeTypeId and five labels. The getter throws for any other id,
        /// and the setter throws for any other label; the setter's match is exact and
        /// case-sensitive.
        /// </summary>
        public string ThemeType
        {
            get
            {
                // Guid.ToString() gives lowercase hyphenated text, so the case labels must be
                // written in that form.
                switch (ThemeTypeId.ToString())
                {
                    case "17db021c-cec1-4233-8d83-4a7c5addf962":
                        return "Big Box";

                    case "ce842e13-27e3-4adb-8b51-79ab0de89f03":
                        return "ValtaLor";

                    case "cdbb0697-cdd6-4a35-8720-2d20dcc6fcba":
                        return "Startup";

                    case "e6f36fc9-054a-41d2-ac0b-be53253f09e0":
                        return "Pause";

                    case "43d332f1-2814-4ef7-9d70-ac607b690937":
                        return "Android";

                    default:
                        throw new InvalidOperationException("Invalid theme type ID.");
                }
            }

            set
            {
                switch (value)
                {
                    case "Big Box":
                        ThemeTypeId = new Guid("17db021c-cec1-4233-8d83-4a7c5addf962");
                        break;

                    case "ValtaLor":
                        ThemeTypeId = new Guid("ce842e13-27e3-4adb-8b51-79ab0de89f03");
                        break;

                    case "Startup":
                        ThemeTypeId = new Guid("cdbb0697-cdd6-4a35-8720-2d20dcc6fcba");
                        break;

                    case "Pause":
                        ThemeTypeId = new Guid("e6f36fc9-054a-41d2-ac0b-be53253f09e0");
                        break;

                    case "Android":
                        ThemeTypeId = new Guid("43d332f1-2814-4ef7-9d70-ac607b690937");
                        break;

                    default:
                        throw new InvalidOperationException("Invalid theme type.");
                }
            }
        }

        /// <summary>
        /// Reads ThemeType, so it throws for an unknown type id. Big Box and Android themes share
        /// the same Themes base folder.
        /// </summary>
        public string ThemeFolder
        {
            get
            {
                switch (ThemeType)
                {
                    case "Big Box":
                        return CombineThemeFolder(Path.Combine(NamingHelper.RootFolder, "Themes"), Name);

                    case "ValtaLor":
                        return CombineThemeFolder(Path.Combine(NamingHelper.RootFolder, "LBThemes"), Name);

                    case "Startup":
                        return CombineThemeFolder(Path.Combine(NamingHelper.RootFolder, "StartupThemes"), Name);

                    case "Pause":
                        return CombineThemeFolder(Path.Combine(NamingHelper.RootFolder, "PauseThemes"), Name);
                    
                    case "Android":
                        return CombineThemeFolder(Path.Combine(NamingHelper.RootFolder, "Themes"), Name);

                    default:
                        throw new InvalidOperationException("Invalid theme type.");
                }
            }
        }

        // Normal users - Only approved ones
        // Staff - All
        public float LatestApplicableVersionNumber
        {
            // Max on a sequence that is empty after filtering throws InvalidOperationException.
            // For example, a theme whose versions are all unapproved, or whose Versions list is
            // empty, throws here instead of returning 0.
            get
            {
                var versions = Versions;
                
                if (versions is null) return 0F;

                // Hides from non-staff any version that is unapproved or needs a newer app.
                // Rejected versions have no approval date, so they are excluded too.
                if (!State.Staff) return versions.Where(v => v.DateApproved is not null && !v.RequiresNewerVersion).Max(v => v.Version);

                // Staff get the maximum over every version, rejected ones included. With 1.0
                // approved and 1.1 rejected, this returns 1.1 while LatestApplicableVersion
                // returns the 1.0 entry.
                return versions.Max(v => v.Version);
            }
        }
        /// <summary>
        /// Uses the same filters as LatestApplicableVersionNumber, except that staff lose rejected
        /// versions. FirstOrDefault returns null where Max would throw.
        /// </summary>
        public ThemeVersion LatestApplicableVersion
        {
            get
            {
                var versions = Versions;
                
                if (versions is null) return null;

                // OrderByDescending is stable, so among entries with an equal Version the first in
                // list order is returned.
                if (!State.Staff) return versions.Where(v => v.DateApproved is not null && !v.RequiresNewerVersion).OrderByDescending(v => v.Version).FirstOrDefault();

                // Staff see pending versions as well as approved ones, which is what lets
                // PendingUpdates become true.
                return versions.Where(v => v.DateRejected is null).OrderByDescending(v => v.Version).FirstOrDefault();
            }
        }
        /// <summary>
        /// Unlike the applicable variant, non-staff here still see approved versions that require a
        /// newer app. The empty-sequence exception from Max applies the same way.
        /// </summary>
        public float LatestVersionNumber
        {
            get
            {
                var versions = Versions;
                
                if (versions is null) return 0F;
                
                if (!State.Staff) return versions.Where(v => v.DateApproved is not null).Max(v => v.Version);

                return versions.Max(v => v.Version);
            }
        }
        // Both
        public ThemeVersion LatestVersion
        {
            get
            {
                var versions = Versions;
                
                if (versions is null) return null;

                // Returns null when no version passes the filter.
                if (!State.Staff) return versions.Where(v => v.DateApproved is not null).OrderByDescending(v => v.Version).FirstOrDefault();

                return versions.Where(v => v.DateRejected is null).OrderByDescending(v => v.Version).FirstOrDefault();
            }
        }
        // Both - LatestApplicableVersion version
        // If the user is staff, could be none for dev versions
        public string LatestChanges
        {
            get
            {
                var versions = Versions;
                
                if (versions is null) return null;

                // Non-staff get the same version that LatestApplicableVersion selects.
                if (!State.Staff) return versions.Where(v => v.DateApproved is not null && !v.RequiresNewerVersion).OrderByDescending(v => v.Version).FirstOrDefault()?.Changes;

                // The staff branch does not exclude rejected versions, so the changes may come
                // from a different version than LatestApplicableVersion returns. The result is
                // null when there are no versions.
                return versions.OrderByDescending(v => v.Version).FirstOrDefault()?.Changes;
            }
        }

        // For normal users - Is the installed version less than the latest approved one?
        // For staff - Is the installed version one or more lower than the latest dev one?
        public bool HasUpdates
        {
            get
            {
                if (!Installed || !Identified) return false;

                if (InstalledVersion is null) return true;

                // Example: installed 1.2 against a latest applicable 1.5 gives true. The
                // comparison is between floats, so 1.10 and 1.1 are equal. This can throw through
                // LatestApplicableVersionNumber when no version qualifies.
                return InstalledVersion.Value < LatestApplicableVersionNumber;
            }
        }

        /// <summary>
        /// True only when the selected version is neither approved nor rejected. For non-staff the
        /// selected version always has an approval date, so this is always false for them.
        /// </summary>
        public bool PendingUpdates
        {
            get
            {
                // Each access to LatestApplicableVersion re-runs the query over Versions.
                if (LatestApplicableVersion is null) return false;

                return LatestApplicableVersion.DateApproved is null && LatestApplicableVersion.DateRejected is null;
            }
        }

        public int VersionsBehind { get; set; }

        /// <summary>
        /// Fetches the Android catalog. A failed download returns null rather than an empty
        /// sequence, but any parse error after the download propagates as an exception.
        /// </summary>
        public static IEnumerable<Theme> GetAndroidThemes()
        {
            string themesXml;

            // The request carries the installation id and the app version from State.
            string requestUri = $"https://www.themecatalog.example/Handlers/AndroidThemesXml.ashx?i={State.Id}&av={State.Version}";

            try
            {
                using (WebClient client = new WebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    
                    // Bypassing the cache makes every call fetch a fresh catalog.
                    client.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.BypassCache);
                    
                    themesXml = client.DownloadString(requestUri);
                }
            }
            catch
            {
                return null;
            }

            // Keyed by ThemeId text so that version and screenshot rows can find their parent
            // theme. A duplicate ThemeId makes Add throw.
            var themes = new Dictionary<string, Theme>();

            using (DataSet dsThemes = new DataSet())
            {
                using (MemoryStream memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(themesXml)))
                {
                    using (var reader = XmlReader.Create(memoryStream))
                    {
                        // ReadXml infers a table per element name. If the Theme, ThemeVersion or
                        // ThemeScreenshot table is missing, the Tables lookup returns null and the
                        // code below throws.
                        dsThemes.ReadXml(reader);
                    }
                }

                var themeTable = dsThemes.Tables["Theme"];
                // Setting the key requires the first column of the inferred table to hold unique
                // values; otherwise it throws.
                themeTable.PrimaryKey = new DataColumn[] { themeTable.Columns[0] };

                foreach (DataRow row in themeTable.Rows)
                {
                    // Columns read without a Contains check are required, and a missing one
                    // throws. An empty cell yields DBNull, whose ToString is an empty string, so
                    // Requirements and similar fields become "" rather than null. Liked is false
                    // when its column is absent.
                    themes.Add(row["ThemeId"].ToString(), new Theme
                    {
                        ThemeId = new Guid(row["ThemeId"].ToString()),
                        UserId = int.Parse(row["UserId"].ToString(), CultureInfo.InvariantCulture),
                        ThemeTypeId = new Guid(row["ThemeTypeId"].ToString()),
                        Name = row["Name"].ToString(),
                        Developer = row["Developer"].ToString(),
                        Description = row["Description"].ToString(),
                        Requirements = row["Requirements"]?.ToString(),
                        Credits = themeTable.Columns.Contains("Credits") ? row["Credits"]?.ToString() : null,
                        SixteenByNineOnly = bool.Parse(row["SixteenByNineOnly"].ToString()),
                        FourByThreeOnly = bool.Parse(row["FourByThreeOnly"].ToString()),
                        TwentyOneByNineOnly = bool.Parse(row["TwentyOneByNineOnly"].ToString()),
                        NineBySixteenOnly = bool.Parse(row["NineBySixteenOnly"].ToString()),
                        PreviewVideoFileName = themeTable.Columns.Contains("PreviewVideoFileName") ? row["PreviewVideoFileName"]?.ToString() : null,
                        DateAdded = DateTime.Parse(row["DateAdded"].ToString(), CultureInfo.InvariantCulture),
                        SupportUrl = row["SupportUrl"].ToString(),
                        Popularity = int.Parse(row["Popularity"].ToString(), CultureInfo.InvariantCulture),

                        Screenshots = new List<ThemeScreenshot>(),
                        Versions = new List<ThemeVersion>(),

                        Identified = true,
                        Liked = themeTable.Columns.Contains("Liked") && bool.Parse(row["Liked"].ToString()),
                    });
                }

                var themeVersionTable = dsThemes.Tables["ThemeVersion"];
                // Parsed once per call and compared with each version's required app version.
                var currentVersionNumbers = GetVersionNumbers(State.Version);

                foreach (DataRow row in themeVersionTable.Rows)
                {
                    var newVersion = new ThemeVersion
                    {
                        ThemeVersionId = new Guid(row["ThemeVersionId"].ToString()),
                        ThemeId = new Guid(row["ThemeId"].ToString()),
                        Version = float.Parse(row["Version"].ToString(), CultureInfo.InvariantCulture),
                        Changes = row["Changes"]?.ToString(),
                        DownloadFileName = row["DownloadFileName"].ToString(),
                        DateAdded = DateTime.Parse(row["DateAdded"].ToString(), CultureInfo.InvariantCulture),
                        DateApproved = !themeVersionTable.Columns.Contains("DateApproved") ? null :
                            string.IsNullOrEmpty(row["DateApproved"]?.ToString()) ? null : DateTime.Parse(row["DateApproved"].ToString(), CultureInfo.InvariantCulture),
                        DateRejected = !themeVersionTable.Columns.Contains("DateRejected") ? null :
                            string.IsNullOrEmpty(row["DateRejected"]?.ToString()) ? null : DateTime.Parse(row["DateRejected"].ToString(), CultureInfo.InvariantCulture),
                        RejectionReason = themeVersionTable.Columns.Contains("RejectionReason") ? row["RejectionReason"]?.ToString() : null,
                        RequiredAppVersion = themeVersionTable.Columns.Contains("AppVersionRequired") ? row["AppVersionRequired"]?.ToString() : null
                    };

                    // Compares major, minor, then build, and stops at the first difference. With
                    // current 1.4.3 and required 1.5, the minor 5 > 4 sets the flag. With current
                    // 1.4 and required 1.4.2, the current build becomes int.MaxValue, so 2 is not
                    // greater and the flag stays false. If either version fails to parse, the flag
                    // stays false.
                    if (!string.IsNullOrWhiteSpace(newVersion.RequiredAppVersion))
                    {
                        var requiredVersionNumbers = GetVersionNumbers(newVersion.RequiredAppVersion);

                        if (currentVersionNumbers is not null && requiredVersionNumbers is not null)
                        {
                            if (requiredVersionNumbers[0] > currentVersionNumbers[0])
                            {
                                // Major version
                                newVersion.RequiresNewerVersion = true;
                            }
                            else if (requiredVersionNumbers[0] == currentVersionNumbers[0])
                            {
                                if (requiredVersionNumbers[1] > currentVersionNumbers[1])
                                {
                                    // Minor version
                                    newVersion.RequiresNewerVersion = true;
                                }
                                else if (requiredVersionNumbers[1] == currentVersionNumbers[1])
                                {
                                    if (requiredVersionNumbers[2] > currentVersionNumbers[2])
                                    {
                                        // Build number
                                        newVersion.RequiresNewerVersion = true;
                                    }
                                }
                            }
                        }
                    }

                    // A version row whose ThemeId has no theme row throws KeyNotFoundException.
                    themes[row["ThemeId"].ToString()].Versions.Add(newVersion);
                }

                // Screenshots attach the same way, and an orphan row throws the same way.
                foreach (DataRow row in dsThemes.Tables["ThemeScreenshot"].Rows)
                {
                    themes[row["ThemeId"].ToString()].Screenshots.Add(new ThemeScreenshot
                    {
                        ThemeScreenshotId = new Guid(row["ThemeScreenshotId"].ToString()),
                        ThemeId = new Guid(row["ThemeId"].ToString()),
                        ViewName = row["ViewName"].ToString(),
                        DownloadFileName = row["DownloadFileName"].ToString()
                    });
                }

                // The order of themes follows the dictionary's enumeration, not any sort.
                return themes.Values;
            }
        }
        
        /// <summary>
        /// Same flow as GetAndroidThemes but against the full catalog. It sets no primary key, and
        /// it requires the Credits column.
        /// </summary>
        public static IEnumerable<Theme> GetAllThemes()
        {
            string themesXml;

            string requestUri = $"https://www.themecatalog.example/Handlers/ThemesXml.ashx?i={State.Id}&av={State.Version}";

            try
            {
                using (WebClient client = new WebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    
                    client.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.BypassCache);
                    
                    themesXml = client.DownloadString(requestUri);
                }
            }
            catch
            {
                return null;
            }

            var themes = new Dictionary<string, Theme>();

            using (DataSet dsThemes = new DataSet())
            {
                using (MemoryStream memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(themesXml)))
                {
                    using (var reader = XmlReader.Create(memoryStream))
                    {
                        dsThemes.ReadXml(reader);
                    }
                }

                var themeTable = dsThemes.Tables["Theme"];
                foreach (DataRow row in themeTable.Rows)
                {
                    // Credits is read without a Contains check, so the catalog must include that
                    // column.
                    themes.Add(row["ThemeId"].ToString(), new Theme
                    {
                        ThemeId = new Guid(row["ThemeId"].ToString()),
                        UserId = int.Parse(row["UserId"].ToString(), CultureInfo.InvariantCulture),
                        ThemeTypeId = new Guid(row["ThemeTypeId"].ToString()),
                        Name = row["Name"].ToString(),
                        Developer = row["Developer"].ToString(),
                        Description = row["Description"].ToString(),
                        Requirements = row["Requirements"]?.ToString(),
                        Credits = row["Credits"]?.ToString(),
                        SixteenByNineOnly = bool.Parse(row["SixteenByNineOnly"].ToString()),
                        FourByThreeOnly = bool.Parse(row["FourByThreeOnly"].ToString()),
                        TwentyOneByNineOnly = bool.Parse(row["TwentyOneByNineOnly"].ToString()),
                        NineBySixteenOnly = bool.Parse(row["NineBySixteenOnly"].ToString()),
                        PreviewVideoFileName = themeTable.Columns.Contains("PreviewVideoFileName") ? row["PreviewVideoFileName"]?.ToString() : null,
                        DateAdded = DateTime.Parse(row["DateAdded"].ToString(), CultureInfo.InvariantCulture),
                        SupportUrl = row["SupportUrl"].ToString(),
                        Popularity = int.Parse(row["Popularity"].ToString(), CultureInfo.InvariantCulture),

                        Screenshots = new List<ThemeScreenshot>(),
                        Versions = new List<ThemeVersion>(),

                        Identified = true,
                        Liked = themeTable.Columns.Contains("Liked") && bool.Parse(row["Liked"].ToString()),
                    });
                }

                var themeVersionTable = dsThemes.Tables["ThemeVersion"];
                var currentVersionNumbers = GetVersionNumbers(State.Version);

                foreach (DataRow row in themeVersionTable.Rows)
                {
                    var newVersion = new ThemeVersion
                    {
                        ThemeVersionId = new Guid(row["ThemeVersionId"].ToString()),
                        ThemeId = new Guid(row["ThemeId"].ToString()),
                        Version = float.Parse(row["Version"].ToString(), CultureInfo.InvariantCulture),
                        Changes = row["Changes"]?.ToString(),
                        DownloadFileName = row["DownloadFileName"].ToString(),
                        DateAdded = DateTime.Parse(row["DateAdded"].ToString(), CultureInfo.InvariantCulture),
                        DateApproved = !themeVersionTable.Columns.Contains("DateApproved") ? null :
                            string.IsNullOrEmpty(row["DateApproved"]?.ToString()) ? null : DateTime.Parse(row["DateApproved"].ToString(), CultureInfo.InvariantCulture),
                        DateRejected = !themeVersionTable.Columns.Contains("DateRejected") ? null :
                            string.IsNullOrEmpty(row["DateRejected"]?.ToString()) ? null : DateTime.Parse(row["DateRejected"].ToString(), CultureInfo.InvariantCulture),
                        RejectionReason = themeVersionTable.Columns.Contains("RejectionReason") ? row["RejectionReason"]?.ToString() : null,
                        RequiredAppVersion = themeVersionTable.Columns.Contains("AppVersionRequired") ? row["AppVersionRequired"]?.ToString() : null
                    };

                    if (!string.IsNullOrWhiteSpace(newVersion.RequiredAppVersion))
                    {
                        var requiredVersionNumbers = GetVersionNumbers(newVersion.RequiredAppVersion);

                        if (currentVersionNumbers is not null && requiredVersionNumbers is not null)
                        {
                            if (requiredVersionNumbers[0] > currentVersionNumbers[0])
                            {
                                // Major version
                                newVersion.RequiresNewerVersion = true;
                            }
                            else if (requiredVersionNumbers[0] == currentVersionNumbers[0])
                            {
                                if (requiredVersionNumbers[1] > currentVersionNumbers[1])
                                {
                                    // Minor version
                                    newVersion.RequiresNewerVersion = true;
                                }
                                else if (requiredVersionNumbers[1] == currentVersionNumbers[1])
                                {
                                    if (requiredVersionNumbers[2] > currentVersionNumbers[2])
                                    {
                                        // Build number
                                        newVersion.RequiresNewerVersion = true;
                                    }
                                }
                            }
                        }
                    }

                    themes[row["ThemeId"].ToString()].Versions.Add(newVersion);
                }

                foreach (DataRow row in dsThemes.Tables["ThemeScreenshot"].Rows)
                {
                    themes[row["ThemeId"].ToString()].Screenshots.Add(new ThemeScreenshot
                    {
                        ThemeScreenshotId = new Guid(row["ThemeScreenshotId"].ToString()),
                        ThemeId = new Guid(row["ThemeId"].ToString()),
                        ViewName = row["ViewName"].ToString(),
                        DownloadFileName = row["DownloadFileName"].ToString()
                    });
                }

                return themes.Values;
            }
        }
        
        /// <summary>
        /// Resolves both paths to full form and requires the result to lie inside the base folder.
        /// A name such as "..\Other" or a rooted path resolves elsewhere and throws. The comparison
        /// ignores case.
        /// </summary>
        private static string CombineThemeFolder(string baseFolder, string name)
        {
            var folder = Path.Combine(baseFolder, name);
            // The trailing separator stops a sibling folder such as "ThemesX" from passing the
            // prefix check for "Themes".
            var fullBase = Path.TrimEndingDirectorySeparator(Path.GetFullPath(baseFolder)) + Path.DirectorySeparatorChar;
            var fullFolder = Path.GetFullPath(folder);

            if (!fullFolder.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Invalid theme name.");
            }

            return folder;
        }

        /// <summary>
        /// Turns "1.2-beta-3" into [1, 2, 3] by treating "-beta-" as a separator. It accepts only
        /// two or three parts and returns null when major or minor do not parse.
        /// </summary>
        private static int[] GetVersionNumbers(string versionString)
        {
            if (string.IsNullOrWhiteSpace(versionString)) return null;

            var numbers = versionString.Replace("-beta-", ".").Split('.');
            if (numbers.Length < 2 || numbers.Length > 3) return null;

            if (!int.TryParse(numbers[0], out int major)) return null;
            if (!int.TryParse(numbers[1], out int minor)) return null;

            // A missing or non-numeric build becomes int.MaxValue, and so does a build of 0. This
            // ranks a release such as "1.2" or "1.2.0" above every "1.2-beta-N". So a theme
            // requiring 1.2 is flagged when the current app is 1.2-beta-3.
            int build = (numbers.Length == 3 && int.TryParse(numbers[2], out int b)) ? b : int.MaxValue;

            return new[] { major, minor, build == 0 ? int.MaxValue : build };
        }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Does nothing when there are no subscribers.
        /// </summary>
        public void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }


    public class ThemeScreenshot
    {
        protected int index;

        /// <summary>
        /// Starts index at -1 rather than the default 0.
        /// </summary>
        public ThemeScreenshot()
        {
            index = -1;
        }

        public Guid ThemeScreenshotId { get; set; }
        public Guid ThemeId { get; set; }
        public string ViewName { get; set; }
        public string DownloadFileName { get; set; }
    }

    public class ThemeVersion
    {
        public Guid ThemeVersionId { get; set; }
        public Guid ThemeId { get; set; }
        /// <summary>
        /// Stored as a float, so "1.10" parses to the same value as "1.1".
        /// </summary>
        public float Version { get; set; }
        public string Changes { get; set; }
        public string DownloadFileName { get; set; }
        public DateTime DateAdded { get; set; }
        /// <summary>
        /// Versions with neither date are treated as pending; the filters in Theme depend on which
        /// of these is null.
        /// </summary>
        public DateTime? DateApproved { get; set; }
        public DateTime? DateRejected { get; set; }
        public string RejectionReason { get; set; }
        public string RequiredAppVersion { get; set; }

        /// <summary>
        /// Set only by the loaders, against State.Version at load time; changing RequiredAppVersion
        /// afterwards does not update it.
        /// </summary>
        public bool RequiresNewerVersion { get; set; }
    }
}
