/*
 * Records, per async flow, which installed version belongs to an emulator plugin and application
 * path while an update runs. Scopes form a stack kept in an AsyncLocal: the constructor pushes
 * itself and Dispose pops it. TryGetInstalledVersion walks that stack from the innermost scope
 * outward. Because AsyncLocal values flow into awaited continuations and child tasks, but changes
 * made inside a child don't flow back, each flow sees only the scopes opened on its own path.
 */
using System;
using System.Threading;

namespace Unbroken.ValtaLor.Plugins.Compatibility;

internal sealed class EmulatorUpdateScope : IDisposable
{
    private static readonly AsyncLocal<EmulatorUpdateScope?> currentScope = new();
    private string ApplicationPath { get; }
    private string InstalledVersion { get; }
    private EmulatorPlugin Plugin { get; }
    private EmulatorUpdateScope? Previous { get; }

    public EmulatorUpdateScope(
        EmulatorPlugin plugin,
        string applicationPath,
        string installedVersion
    )
    {
        Plugin = plugin;
        ApplicationPath = applicationPath;
        InstalledVersion = installedVersion;
        // Links to the scope that was current, forming the chain the lookup walks and Dispose
        // restores.
        Previous = currentScope.Value;
        currentScope.Value = this;
    }

    public static bool TryGetInstalledVersion(
        EmulatorPlugin plugin,
        string applicationPath,
        out string? installedVersion
    )
    {
        // Innermost first, so a nested scope for the same plugin and path wins over an outer one;
        // the plugin must be the same instance, and the path matches ignoring case.
        for (var scope = currentScope.Value; scope is not null; scope = scope.Previous)
            if (
                ReferenceEquals(scope.Plugin, plugin)
                && string.Equals(
                    scope.ApplicationPath,
                    applicationPath,
                    StringComparison.OrdinalIgnoreCase
                )
            )
            {
                installedVersion = scope.InstalledVersion;
                return true;
            }

        installedVersion = null;
        return false;
    }

    public void Dispose()
    {
        // Restores only when this is the current scope; if A then B were opened and A is disposed
        // first, nothing changes.
        if (ReferenceEquals(currentScope.Value, this)) currentScope.Value = Previous;
    }
}
