/*
 * Lists the two target locations for a bundled component.
 */
namespace ValtaLor.Windows.Installer.Services.Dependencies;

public enum BundledComponentInstallLocation
{
    SystemPlugins,
    SystemSoftware
}
