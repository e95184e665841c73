/*
 * Reads keys and values from one registry hive, always through the 64-bit view, with one shared
 * instance for the local machine and one for the current user. Each call opens and disposes its
 * own key, so no key stays open between calls.
 */
using Microsoft.Win32;

namespace ValtaLor.Windows.Installer.Services;

/// <summary>
/// Reads one registry hive through its 64-bit view; a missing key or value reads as null.
/// </summary>
public sealed class RegistryHelper
{
    private readonly RegistryHive _hive;

    private RegistryHelper(RegistryHive hive) => _hive = hive;

    public static RegistryHelper LocalMachine { get; } = new(RegistryHive.LocalMachine);

    public static RegistryHelper CurrentUser { get; } = new(RegistryHive.CurrentUser);

    public bool DoesKeyExist(string keyPath)
    {
        using var key = OpenKey(keyPath);
        return key is not null;
    }

    public int? GetIntValue(string keyPath, string valueName)
    {
        using var key = OpenKey(keyPath);
        // Only values stored as an int (a DWORD) count; a value of any other type gives null.
        return key?.GetValue(valueName) is int value ? value : null;
    }

    public string? GetStringValue(string keyPath, string valueName)
    {
        using var key = OpenKey(keyPath);
        return key?.GetValue(valueName) as string;
    }

    private RegistryKey? OpenKey(string keyPath)
    {
        using var baseKey = RegistryKey.OpenBaseKey(_hive, RegistryView.Registry64);
        return baseKey.OpenSubKey(keyPath);
    }
}
