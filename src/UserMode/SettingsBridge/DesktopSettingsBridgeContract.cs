/*
 * Constants for the desktop settings bridge: version, 1024-byte message cap, and the ready,
 * request and result type names.
 */
namespace AgentDashboard.UserMode.SettingsBridge;

public static class DesktopSettingsBridgeContract
{
    public const int Version = 1;
    public const int MaximumMessageBytes = 1024;
    public const string ReadyType = "desktopSettingsBridgeReady";
    public const string OpenType = "desktopSettingsOpenRequest";
    public const string ResultType = "desktopSettingsOpenResult";
}
