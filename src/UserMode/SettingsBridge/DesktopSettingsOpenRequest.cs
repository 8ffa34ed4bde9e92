/*
 * Holds only the request id of one desktop-settings open request.
 */
namespace AgentDashboard.UserMode.SettingsBridge;

public sealed record DesktopSettingsOpenRequest(Guid RequestId);
