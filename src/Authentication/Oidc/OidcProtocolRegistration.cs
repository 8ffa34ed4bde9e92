/*
 * Registers a per-user custom URL scheme in the Windows registry, so that opening a callback link
 * launches this executable with the full URL as its first argument. EnsureRegistered resolves the
 * executable path and writes the scheme keys on every call, overwriting earlier values.
 */
using Microsoft.Win32;

namespace AgentDashboard.Authentication.Oidc;

public static class OidcProtocolRegistration
{
    public static void EnsureRegistered()
    {
        var executable = Environment.ProcessPath
            ?? System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName
            ?? throw new InvalidOperationException("Could not determine the application executable path.");
        RegisterProtocol("elribex-agent-dashboard", "URL:Elribex Agent Dashboard OIDC callback", executable);
    }

    private static void RegisterProtocol(string scheme, string description, string executable)
    {
        using var key = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{scheme}");
        key.SetValue(null, description);
        key.SetValue("URL Protocol", string.Empty);

        using var commandKey = key.CreateSubKey(@"shell\open\command");
        commandKey.SetValue(null, $"\"{executable}\" \"%1\"");
    }
}
