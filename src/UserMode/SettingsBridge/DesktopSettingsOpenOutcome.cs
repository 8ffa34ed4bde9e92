/*
 * Results of a desktop settings open request.
 */
namespace AgentDashboard.UserMode.SettingsBridge;

public enum DesktopSettingsOpenOutcome
{
    Opened,
    Activated,
    Rejected,
    Failed
}
