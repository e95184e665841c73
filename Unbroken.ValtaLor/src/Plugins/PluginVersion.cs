/*
 * Holds one catalog version row of a plugin; GetAllPlugins fills its dates and sets
 * RequiresNewerVersion, which Plugin uses to choose versions.
 */
using System;

namespace Unbroken.ValtaLor.Plugins
{
    public class PluginVersion
    {
        public Guid PluginVersionId { get; set; }
        public Guid PluginId { get; set; }
        public string Version { get; set; }
        public string Changes { get; set; }
        public string DownloadFileName { get; set; }
        public DateTime DateAdded { get; set; }
        /// <summary>
        /// Null means not approved; non-staff users are only offered approved versions.
        /// </summary>
        public DateTime? DateApproved { get; set; }
        public DateTime? DateRejected { get; set; }
        public string RejectionReason { get; set; }
        public string RequiredAppVersion { get; set; }
        public bool RequiresNewerVersion { get; set; }
    }
}
