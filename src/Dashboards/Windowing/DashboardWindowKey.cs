/*
 * Identifies one dashboard window by its kind and dashboard id. TryCreate refuses an undefined kind
 * or an id that is not positive.
 */
namespace AgentDashboard.Dashboards.Windowing;

public readonly record struct DashboardWindowKey(DashboardKind Kind, int DashboardId)
{
    public static bool TryCreate(int dashboardId, DashboardKind kind, out DashboardWindowKey key)
    {
        if (dashboardId <= 0 || !Enum.IsDefined(kind))
        {
            key = default;
            return false;
        }

        key = new DashboardWindowKey(kind, dashboardId);
        return true;
    }
}
