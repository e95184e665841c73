/*
 * Holds one catalog screenshot row, linked to its plugin by PluginId and filled in by
 * GetAllPlugins.
 */
using System;

namespace Unbroken.ValtaLor.Plugins
{
    public class PluginScreenshot
    {
        protected int index;

        public PluginScreenshot()
        {
            index = -1;
        }

        public Guid PluginScreenshotId { get; set; }
        public Guid PluginId { get; set; }
        public string ViewName { get; set; }
        public string DownloadFileName { get; set; }
    }
}
