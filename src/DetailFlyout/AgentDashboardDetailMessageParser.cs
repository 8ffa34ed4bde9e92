using System.Text.Json;

namespace AgentDashboard.DetailFlyout;

public static class AgentDashboardDetailMessageParser
{
    public static bool IsValidHide(JsonElement root) => throw new NotImplementedException();
    public static bool TryParseShow(JsonElement root, out AgentDashboardDetailRequest? request) => throw new NotImplementedException();
}
