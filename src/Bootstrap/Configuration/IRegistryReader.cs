/*
 * Reads one registry value by hive, subkey path and value name, returning an object or null.
 */
using Microsoft.Win32;

namespace AgentDashboard.Bootstrap.Configuration;

public interface IRegistryReader
{
    object? GetValue(RegistryHive hive, string subKeyPath, string valueName);
}
