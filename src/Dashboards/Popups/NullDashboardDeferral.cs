/*
 * No-op deferral used when a request comes with no real deferral to complete.
 */
namespace AgentDashboard.Dashboards.Popups;

internal sealed class NullDashboardDeferral : IDashboardDeferral
{
    public static NullDashboardDeferral Instance { get; } = new();

    private NullDashboardDeferral()
    {
    }

    public void Complete()
    {
    }
}
