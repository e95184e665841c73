using Unbroken.ValtaLor.Plugins;

namespace Unbroken.ValtaLor.Windows.Integrations.MAME.Models
{
    /// <summary>
    /// A MAME release tag such as "mame0264", which is both the identifier InstallEmulator downloads
    /// and the label compared with the version that "mame -help" prints.
    /// </summary>
    public class MameVersion : EmulatorControllerVersion
    {
        public MameVersion(string tag)
            : base(tag, tag)
        {
        }
    }
}
