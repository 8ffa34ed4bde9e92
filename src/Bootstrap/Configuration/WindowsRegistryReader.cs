/*
 * Reads one registry value read-only in the default view, returning null when the subkey or value
 * is absent.
 */
using Microsoft.Win32;

namespace AgentDashboard.Bootstrap.Configuration;

public sealed class WindowsRegistryReader : IRegistryReader
{
    public object? GetValue(RegistryHive hive, string subKeyPath, string valueName)
    {
        using var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Default);
        using var key = baseKey.OpenSubKey(subKeyPath, writable: false);

        return key?.GetValue(valueName);
    }
}
