/*
 * The answer to one open-dashboard request: echoes the request id so the overview page can match it,
 * with the outcome in the words the settings bridge uses.
 */
using System.Text.Json;

namespace AgentDashboard.UserMode.OverviewBridge;

public sealed class DashboardOverviewOpenResult
{
    private readonly DashboardOverviewOpenRequest _request;
    private readonly DashboardOverviewOpenOutcome _outcome;

    private DashboardOverviewOpenResult(DashboardOverviewOpenRequest request, DashboardOverviewOpenOutcome outcome)
    {
        _request = request;
        _outcome = outcome;
    }

    public static DashboardOverviewOpenResult For(DashboardOverviewOpenRequest request, DashboardOverviewOpenOutcome outcome) =>
        new(request, outcome);

    public string ToJson()
    {
        return JsonSerializer.Serialize(new
        {
            type = DashboardOverviewBridgeContract.OpenResultType,
            version = DashboardOverviewBridgeContract.Version,
            requestId = _request.RequestId.ToString("D"),
            outcome = _outcome switch
            {
                DashboardOverviewOpenOutcome.Opened => "opened",
                DashboardOverviewOpenOutcome.Activated => "activated",
                DashboardOverviewOpenOutcome.Failed => "failed",
                _ => "rejected"
            }
        });
    }
}
