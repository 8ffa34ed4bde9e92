/*
 * Builds the JSON strings sent back to the settings page: a ready announcement, and a result that
 * echoes the request id so the page can match each answer to its request.
 */
using System.Text.Json;

namespace AgentDashboard.UserMode.SettingsBridge;

public static class DesktopSettingsBridgeMessages
{
    public static string Ready()
    {
        return JsonSerializer.Serialize(new
        {
            type = DesktopSettingsBridgeContract.ReadyType,
            version = DesktopSettingsBridgeContract.Version
        });
    }

    public static string Result(
        DesktopSettingsOpenRequest request,
        DesktopSettingsOpenOutcome outcome)
    {
        return JsonSerializer.Serialize(new
        {
            type = DesktopSettingsBridgeContract.ResultType,
            version = DesktopSettingsBridgeContract.Version,
            requestId = request.RequestId.ToString("D"),
            outcome = outcome switch
            {
                DesktopSettingsOpenOutcome.Opened => "opened",
                DesktopSettingsOpenOutcome.Activated => "activated",
                DesktopSettingsOpenOutcome.Failed => "failed",
                _ => "rejected"
            }
        });
    }
}
