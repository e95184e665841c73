/*
 * Holds the product version string as a compile-time constant.
 */
namespace ValtaLor.Windows.Installer.Configuration
{
    public static class InstallConfig
    {
        public const string ValtaLorVersion = "13.22.0.4";
    }
}
