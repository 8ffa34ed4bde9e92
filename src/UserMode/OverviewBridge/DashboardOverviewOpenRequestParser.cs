/*
 * Accepts only one exact shape of open-dashboard message from the overview page and turns it into a
 * DashboardOverviewOpenRequest. Size, key set, type, version and request id are checked with the
 * settings parser's helpers; dashboardKind must be "agent" or "regular" and dashboardId a positive
 * int32 literal. Any failure, including malformed JSON, returns false with request left null.
 */
using System.Text;
using System.Text.Json;
using AgentDashboard.Dashboards.Windowing;
using AgentDashboard.UserMode.SettingsBridge;

namespace AgentDashboard.UserMode.OverviewBridge;

public sealed class DashboardOverviewOpenRequestParser
{
    public bool TryParse(string message, out DashboardOverviewOpenRequest? request)
    {
        request = null;
        if (string.IsNullOrEmpty(message) ||
            Encoding.UTF8.GetByteCount(message) > DashboardOverviewBridgeContract.MaximumMessageBytes)
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(message);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object ||
                !DesktopSettingsOpenRequestParser.HasExactProperties(
                    root, "type", "version", "requestId", "dashboardKind", "dashboardId") ||
                !DesktopSettingsOpenRequestParser.HasString(
                    root, "type", DashboardOverviewBridgeContract.OpenDashboardType) ||
                !DesktopSettingsOpenRequestParser.HasInt(
                    root, "version", DashboardOverviewBridgeContract.Version) ||
                !DesktopSettingsOpenRequestParser.TryReadCanonicalRequestId(root, out var requestId) ||
                !TryReadWindowKey(root, out var windowKey))
            {
                return false;
            }

            request = new DashboardOverviewOpenRequest { RequestId = requestId, WindowKey = windowKey };
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static bool TryReadWindowKey(JsonElement root, out DashboardWindowKey key)
    {
        key = default;
        var kind = root.GetProperty("dashboardKind");
        var id = root.GetProperty("dashboardId");
        if (kind.ValueKind != JsonValueKind.String ||
            id.ValueKind != JsonValueKind.Number ||
            !id.TryGetInt32(out var dashboardId))
        {
            return false;
        }

        // TryCreate refuses the undefined kind and an id that is not positive.
        return DashboardWindowKey.TryCreate(
            dashboardId,
            kind.GetString() switch
            {
                "agent" => DashboardKind.Agent,
                "regular" => DashboardKind.Regular,
                _ => (DashboardKind)(-1)
            },
            out key);
    }
}
