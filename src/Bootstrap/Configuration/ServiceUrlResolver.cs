/*
 * Looks up the server URL in the registry, preferring the per-user value over the machine-wide
 * one.
 */
using Microsoft.Win32;

namespace AgentDashboard.Bootstrap.Configuration;

public sealed class ServiceUrlResolver
{
    public const string RegistryValueName = "ServerUrl";
    public const string CurrentUserSubKey = @"Software\Elribex\AgentDashboard";
    public const string LocalMachineSubKey = @"SOFTWARE\Elribex\AgentDashboard";

    private readonly IRegistryReader _registryReader;

    public ServiceUrlResolver(IRegistryReader registryReader)
    {
        _registryReader = registryReader;
    }

    public string? Resolve()
    {
        // The per-user value wins only when it is a non-blank string; otherwise the machine value
        // is tried.
        if (_registryReader.GetValue(
                RegistryHive.CurrentUser,
                CurrentUserSubKey,
                RegistryValueName) is string currentUserValue &&
            !string.IsNullOrWhiteSpace(currentUserValue))
        {
            return currentUserValue;
        }

        // The machine value is not checked: a missing or non-string value yields null, but a blank
        // string is returned as is.
        return _registryReader.GetValue(
            RegistryHive.LocalMachine,
            LocalMachineSubKey,
            RegistryValueName) as string;
    }
}
