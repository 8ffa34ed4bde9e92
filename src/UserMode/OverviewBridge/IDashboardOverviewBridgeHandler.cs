/*
 * Parses open request messages and formats result messages that pair a request with its outcome.
 */
namespace AgentDashboard.UserMode.OverviewBridge;

public interface IDashboardOverviewBridgeHandler
{
    bool TryParseOpenRequest(string message, out DashboardOverviewOpenRequest request);
    string CreateOpenResult(
        DashboardOverviewOpenRequest request,
        DashboardOverviewOpenOutcome outcome);
}
