/*
 * Raises dashboard popup requests for subscribers to handle.
 */
namespace AgentDashboard.Dashboards.Popups;

public interface IAgentDashboardPopupRequestSource
{
    event EventHandler<DashboardNewWindowRequestedEventArgs>? NewWindowRequested;
}
