/*
 * Adapts overview-page messages for the host. Parsing goes to DashboardOverviewOpenRequestParser,
 * and answers are built with DashboardOverviewOpenResult.For and serialised with ToJson. The host
 * uses this interface and never touches either type directly.
 */
namespace AgentDashboard.UserMode.OverviewBridge;

public sealed class DashboardOverviewBridgeHandler :
    IDashboardOverviewBridgeHandler
{
    private readonly DashboardOverviewOpenRequestParser _parser;

    public DashboardOverviewBridgeHandler(
        DashboardOverviewOpenRequestParser parser)
    {
        _parser = parser;
    }

    public bool TryParseOpenRequest(
        string message,
        out DashboardOverviewOpenRequest? request)
    {
        return _parser.TryParse(message, out request);
    }

    public string CreateOpenResult(
        DashboardOverviewOpenRequest request,
        DashboardOverviewOpenOutcome outcome)
    {
        return DashboardOverviewOpenResult.For(request, outcome).ToJson();
    }
}
