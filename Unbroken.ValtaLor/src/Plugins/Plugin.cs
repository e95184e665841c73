/*
 * Models a catalog plugin and builds the plugin list by merging a server catalog with the
 * manifests of locally installed plugins. GetAllPlugins reads catalog XML from a given file or
 * downloads it, and loads it into a DataSet. It creates one Plugin per Plugin row, then attaches
 * PluginVersion and optional PluginScreenshot rows by PluginId. It then marks a plugin as
 * installed for each matching manifest.json found under the Plugins folder. The version properties
 * choose among the attached versions using State.Staff and the RequiresNewerVersion flag, which is
 * worked out during loading from State.Version. The properties not marked JsonIgnore make up the
 * manifest that SaveManifest writes and GetFromManifest reads back.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Cache;
using System.Runtime.CompilerServices;
using System.Text;
using System.Xml;

namespace Unbroken.ValtaLor.Plugins
{
    public class Plugin : INotifyPropertyChanged
    {
        public Guid PluginId { get; set; }
        public int UserId { get; set; }
        public string Name { get; set; }
        public string Developer { get; set; }
        public string Brief { get; set; }
        public string Description { get; set; }
        public string Requirements { get; set; }
        public string Credits { get; set; }

        /// <summary>
        /// Properties marked JsonIgnore are catalog or runtime data and are left out of the
        /// manifest, so a plugin read by GetFromManifest has them at their defaults, for example
        /// Identified false and Versions null.
        /// </summary>
        [JsonIgnore]
        public string PreviewVideoFileName { get; set; }

        [JsonIgnore]
        public DateTime DateAdded { get; set; }
        /// <summary>
        /// Holds a family name produced by GetOperatingSystemFamilyById, not the raw id from the
        /// catalog row.
        /// </summary>
        public string OperatingSystemFamily { get; set; }

        [JsonIgnore]
        public bool Installed => InstallState != InstallationState.NotInstalled;

        [JsonIgnore]
        public InstallationState InstallState { get; set; }
        /// <summary>
        /// Serialized into the manifest; GetAllPlugins copies it from a local manifest onto the
        /// catalog entry, and HasUpdates compares it with LatestApplicableVersionString.
        /// </summary>
        public string InstalledVersion { get; set; }
        public string SourceCodeUrl { get; set; }
        public string SupportUrl { get; set; }

        [JsonIgnore]
        public int Popularity { get; set; }

        [JsonIgnore]
        public bool Liked { get; set; }

        [JsonIgnore]
        public bool Identified { get; set; }

        [JsonIgnore]
        public List<PluginScreenshot> Screenshots { get; set; }

        public HashSet<Guid> Tags { get; set; }

        [JsonIgnore]
        public IReadOnlyList<string> TagStrings
        {
            get
            {
                // A plugin without tags yields an empty list rather than null.
                if (Tags == null)
                {
                    return Array.Empty<string>();
                }

                List<string> strings = new List<string>();
                foreach (Guid id in Tags)
                {
                    // Guid.ToString() gives lowercase text, hence the case-insensitive comparison;
                    // ids other than this one get no label and are dropped from the result.
                    if (string.Equals(id.ToString(), "5AAE585F-FFC5-42BC-9F95-E5E190EF99E2", StringComparison.OrdinalIgnoreCase))
                    {
                        strings.Add("Emulator");
                    }
                }

                return strings;
            }
        }

        /// <summary>
        /// A null Name falls back to a folder named "Plugin"; GetAllPlugins scans the same
        /// RootFolder/Plugins tree for manifests.
        /// </summary>
        [JsonIgnore]
        public string PluginFolder => Path.Combine(NamingHelper.RootFolder, "Plugins", Name ?? "Plugin");

        [JsonIgnore]
        public string TempLocation { get; set; }

        [JsonIgnore]
        public IList<PluginVersion> Versions { get; set; }

        /// <summary>
        /// Example: A is approved, B is newer and approved but has RequiresNewerVersion, and C is
        /// newest but rejected. C is filtered out and B is skipped for non-staff users, so they get
        /// A; staff get B because State.Staff accepts any version that was not rejected.
        /// </summary>
        [JsonIgnore]
        public PluginVersion LatestApplicableVersion =>
            Versions?
            .Where(v => v.DateRejected == null)
            .OrderByDescending(v => v.DateAdded)
            .FirstOrDefault(v => State.Staff ||
                (v.DateApproved.HasValue && !v.RequiresNewerVersion));

        [JsonIgnore]
        public string LatestApplicableVersionString => LatestApplicableVersion?.Version;

        /// <summary>
        /// Same selection as LatestApplicableVersion but without the RequiresNewerVersion check, so
        /// in that example everyone gets B.
        /// </summary>
        [JsonIgnore]
        public PluginVersion LatestVersion =>
            Versions?
            .Where(v => v.DateRejected == null)
            .OrderByDescending(v => v.DateAdded)
            .FirstOrDefault(v => State.Staff || v.DateApproved.HasValue);

        [JsonIgnore]
        public string LatestVersionString => LatestVersion?.Version;

        [JsonIgnore]
        public string LatestChanges => LatestApplicableVersion?.Changes;

        /// <summary>
        /// Identified is set only on catalog entries, so a plugin known only from its manifest
        /// never reports updates. An empty InstalledVersion counts as an update, and versions are
        /// compared as exact strings, so installed "1.2" against "1.2.0" also counts.
        /// </summary>
        [JsonIgnore]
        public bool HasUpdates =>
            Installed &&
            Identified &&
            (string.IsNullOrWhiteSpace(InstalledVersion) ||
            !string.Equals(InstalledVersion, LatestApplicableVersionString));

        /// <summary>
        /// Rejected versions are filtered out and non-staff users only get approved versions, so
        /// this can be true only when State.Staff is set.
        /// </summary>
        [JsonIgnore]
        public bool PendingUpdates =>
            LatestApplicableVersion != null &&
            !LatestApplicableVersion.DateApproved.HasValue &&
            !LatestApplicableVersion.DateRejected.HasValue;

        public enum InstallationState
        {
            NotInstalled,
            RecentlyInstalled,
            Installed,
            UpdatePending,
            RepairPending,
            UninstallPending
        }

        /// <summary>
        /// Returns null only when the download fails. A bad local path, malformed XML, a missing
        /// required column, a duplicate PluginId or an unknown OS id throws instead, as does a
        /// version or screenshot row whose PluginId has no plugin row.
        /// </summary>
        public static IEnumerable<Plugin> GetAllPlugins(string xmlLocation = null)
        {
            string xml;
            if (!string.IsNullOrWhiteSpace(xmlLocation))
            {
                xml = File.ReadAllText(xmlLocation);
            }
            else
            {
                // The query string passes State.Id and State.Version to the catalog handler.
                var url = $"https://www.plugin-catalog.example/Handlers/PluginsXml.ashx?i={State.Id}&av={State.Version}";

                try
                {
                    using (var client = new System.Net.WebClient())
                    {
                        client.Encoding = Encoding.UTF8;
                        // Bypassing the cache makes each call fetch the current catalog.
                        client.CachePolicy = new RequestCachePolicy(RequestCacheLevel.BypassCache);
                        xml = client.DownloadString(url);
                    }
                }
                catch
                {
                    // Any failure while downloading, whatever its kind, ends the load with null.
                    return null;
                }
            }

            // Keyed by the PluginId text exactly as it appears in the XML; the version, screenshot
            // and manifest lookups below all use this key.
            var plugins = new Dictionary<string, Plugin>();

            using (DataSet ds = new DataSet())
            {
                using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(xml)))
                using (XmlReader xmlReader = XmlReader.Create(ms))
                {
                    // ReadXml infers one table per repeated element name. Missing values come back
                    // as DBNull, whose ToString() is "", which is why the date columns below are
                    // checked with IsNullOrEmpty.
                    ds.ReadXml(xmlReader);
                }

                var pluginTable = ds.Tables["Plugin"];

                foreach (DataRow row in pluginTable.Rows)
                {
                    // Dictionary.Add throws on a second row with the same PluginId. Requirements,
                    // PreviewVideoFileName and Liked are optional columns, and Liked is false when
                    // its column is absent.
                    plugins.Add(row["PluginId"].ToString(), new Plugin()
                    {
                        PluginId = new Guid(row["PluginId"].ToString()),
                        UserId = int.Parse(row["UserId"].ToString(), CultureInfo.InvariantCulture),
                        Name = row["Name"].ToString(),
                        Developer = row["Developer"].ToString(),
                        Brief = row["Brief"].ToString(),
                        Description = row["Description"].ToString(),
                        OperatingSystemFamily = GetOperatingSystemFamilyById(row["RequiredOsFamily"].ToString()),
                        Requirements = pluginTable.Columns.Contains("Requirements") ? row["Requirements"]?.ToString() : null,
                        Credits = row["Credits"]?.ToString(),
                        PreviewVideoFileName = pluginTable.Columns.Contains("PreviewVideoFileName") ? row["PreviewVideoFileName"]?.ToString() : null,
                        DateAdded = DateTime.Parse(row["DateAdded"].ToString(), CultureInfo.InvariantCulture),
                        SupportUrl = row["SupportUrl"].ToString(),
                        Popularity = int.Parse(row["Popularity"].ToString(), CultureInfo.InvariantCulture),
                        SourceCodeUrl = row["SourceCodeUrl"].ToString(),
                        Screenshots = new List<PluginScreenshot>(),
                        Versions = new List<PluginVersion>(),
                        Identified = true,
                        Liked = pluginTable.Columns.Contains("Liked") && bool.Parse(row["Liked"].ToString())
                    });
                }

                var versionTable = ds.Tables["PluginVersion"];
                // Parsed once for all rows; if the app version gives null, no version gets
                // RequiresNewerVersion.
                var appVersionNumbers = GetVersionNumbers(State.Version);

                foreach (DataRow row in versionTable.Rows)
                {
                    PluginVersion pluginVersion = new PluginVersion()
                    {
                        PluginVersionId = new Guid(row["PluginVersionId"].ToString()),
                        PluginId = new Guid(row["PluginId"].ToString()),
                        Version = row["Version"].ToString(),
                        Changes = row["Changes"]?.ToString(),
                        DownloadFileName = row["DownloadFileName"].ToString(),
                        DateAdded = DateTime.Parse(row["DateAdded"].ToString(), CultureInfo.InvariantCulture),
                        DateApproved = versionTable.Columns.Contains("DateApproved") ?
                            !string.IsNullOrEmpty(row["DateApproved"]?.ToString()) ?
                            DateTime.Parse(row["DateApproved"].ToString(), CultureInfo.InvariantCulture) : null : null,
                        DateRejected = versionTable.Columns.Contains("DateRejected") ?
                            !string.IsNullOrEmpty(row["DateRejected"]?.ToString()) ?
                            DateTime.Parse(row["DateRejected"].ToString(), CultureInfo.InvariantCulture) : null : null,
                        RejectionReason = versionTable.Columns.Contains("RejectionReason") ? row["RejectionReason"]?.ToString() : null,
                        RequiredAppVersion = versionTable.Columns.Contains("AppVersionRequired") ? row["AppVersionRequired"]?.ToString() : null
                    };

                    // Sets RequiresNewerVersion when the required [major, minor, patch] is greater
                    // than the app's, comparing one part at a time and moving to the next part
                    // only on a tie.
                    if (!string.IsNullOrWhiteSpace(pluginVersion.RequiredAppVersion))
                    {
                        var pluginVersionNumbers = GetVersionNumbers(pluginVersion.RequiredAppVersion);
                        if (appVersionNumbers != null && pluginVersionNumbers != null)
                        {
                            // Example: app "12.3" gives [12,3,MaxValue], so a required "12.3.5"
                            // ([12,3,5]) is not newer but "12.4" is. App "12.3-beta-4" ([12,3,4])
                            // with a required "12.3" ([12,3,MaxValue]) is flagged, so a plain
                            // release ranks above its betas.
                            if (pluginVersionNumbers[0] > appVersionNumbers[0])
                            {
                                pluginVersion.RequiresNewerVersion = true;
                            }
                            else if (pluginVersionNumbers[0] == appVersionNumbers[0])
                            {
                                if (pluginVersionNumbers[1] > appVersionNumbers[1])
                                {
                                    pluginVersion.RequiresNewerVersion = true;
                                }
                                else if (pluginVersionNumbers[1] == appVersionNumbers[1])
                                {
                                    if (pluginVersionNumbers[2] > appVersionNumbers[2])
                                    {
                                        pluginVersion.RequiresNewerVersion = true;
                                    }
                                }
                            }
                        }
                    }

                    // The indexer throws KeyNotFoundException when the version's PluginId has no
                    // plugin row.
                    plugins[row["PluginId"].ToString()].Versions.Add(pluginVersion);
                }

                // The screenshot table is optional, and plugins without one keep an empty list.
                if (ds.Tables.Contains("PluginScreenshot"))
                {
                    foreach (DataRow row in ds.Tables["PluginScreenshot"].Rows)
                    {
                        plugins[row["PluginId"].ToString()].Screenshots.Add(new PluginScreenshot()
                        {
                            PluginScreenshotId = new Guid(row["PluginScreenshotId"].ToString()),
                            PluginId = new Guid(row["PluginId"].ToString()),
                            ViewName = row["ViewName"].ToString(),
                            DownloadFileName = row["DownloadFileName"].ToString()
                        });
                    }
                }

                var pluginsFolder = Path.Combine(NamingHelper.RootFolder, "Plugins");

                if (Directory.Exists(pluginsFolder))
                {
                    // The search is recursive, so it finds the manifest in each plugin's own
                    // subfolder.
                    var manifestFiles = Directory.GetFiles(pluginsFolder, "manifest.json", SearchOption.AllDirectories);
                    foreach (string file in manifestFiles)
                    {
                        Plugin localPlugin = GetFromManifest(file);
                        if (localPlugin != null)
                        {
                            // Manifests for plugins absent from the catalog are ignored, and
                            // unreadable ones were already turned into null by GetFromManifest.
                            if (plugins.TryGetValue(localPlugin.PluginId.ToString(), out var existingPlugin))
                            {
                                existingPlugin.InstalledVersion = localPlugin.InstalledVersion;
                                existingPlugin.InstallState = InstallationState.Installed;
                            }
                        }
                    }
                }

                return plugins.Values;
            }
        }

        /// <summary>
        /// Any failure while reading or parsing, including a file whose JSON is null, returns null.
        /// InstallState is set here because it is JsonIgnore and never stored in the file.
        /// </summary>
        public static Plugin GetFromManifest(string filePath)
        {
            try
            {
                var plugin = JsonConvert.DeserializeObject<Plugin>(File.ReadAllText(filePath));
                plugin.InstallState = InstallationState.Installed;
                return plugin;
            }
            catch (Exception)
            {
            }

            return null;
        }

        private static string GetOperatingSystemFamilyById(string osId)
        {
            // Upper-casing lets lowercase ids match. Only these five ids are accepted, and the
            // exception is not caught in GetAllPlugins, so a single unknown id stops the whole
            // load.
            switch (osId.ToUpper())
            {
                case "E8A79E73-32BB-49B3-ACCC-C717D2E62521": return "Android";
                case "383D10E3-1B23-41EC-814F-E8BC9EF75EE8": return "iOS";
                case "67BED786-E81A-481D-A1DB-58535113766A": return "Linux";
                case "63DB770B-08BA-4160-A710-B665FF97A13D": return "MacOS";
                case "28FF97D0-4FB6-4C1C-8F5F-138081CEE04F": return "Windows";
                default: throw new InvalidDataException();
            }
        }

        /// <summary>
        /// Returns [major, minor, patch], or null. "-beta-" counts as a separator, so "12.3-beta-4"
        /// gives [12,3,4], while "1.2.3-beta-4" has four parts and "12" has one, and both give null.
        /// </summary>
        private static int[] GetVersionNumbers(string versionString)
        {
            if (string.IsNullOrWhiteSpace(versionString))
            {
                return null;
            }

            string[] parts = versionString.Replace("-beta-", ".").Split('.');
            if (parts.Length < 2 || parts.Length > 3)
            {
                return null;
            }

            if (!int.TryParse(parts[0], out int major) ||
                !int.TryParse(parts[1], out int minor))
            {
                return null;
            }

            // A missing or unparsable patch becomes int.MaxValue, so "12.3" ranks above every
            // numbered patch or beta of 12.3.
            int patch = int.MaxValue;
            if (parts.Length == 3)
            {
                if (int.TryParse(parts[2], out int intPatch))
                {
                    patch = intPatch;
                }
            }

            // A patch of 0 is also mapped to int.MaxValue, so "12.3.0" and "12.3" compare as
            // equal.
            return new int[] { major, minor, patch == 0 ? int.MaxValue : patch };
        }

        public string GetManifest()
        {
            // Writes only the properties not marked JsonIgnore, indented, which is the manifest
            // format that GetFromManifest reads.
            return JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented);
        }

        /// <summary>
        /// Returns the caught exception instead of throwing; null means the file was written.
        /// </summary>
        public Exception SaveManifest(string filePath)
        {
            try
            {
                File.WriteAllText(filePath, GetManifest());
            }
            catch (Exception ex)
            {
                return ex;
            }

            return null;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// When called without an argument, CallerMemberName supplies the name of the calling
        /// property.
        /// </summary>
        public virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
