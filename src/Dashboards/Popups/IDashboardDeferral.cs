/*
 * Marks a deferred operation as finished through Complete.
 */
namespace AgentDashboard.Dashboards.Popups;

public interface IDashboardDeferral
{
    void Complete();
}
