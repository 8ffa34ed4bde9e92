/*
 * Builds requests to open a dashboard; the constructors reject an undefined kind or a non-positive
 * id, the one-argument forms use the regular kind, and TryCreate returns false with a default
 * request instead of throwing.
 */
using System;
using AgentDashboard.Dashboards.Windowing;

namespace AgentDashboard.Dashboards.Navigation;

public readonly record struct DashboardNavigationRequest
{
    public DashboardNavigationRequest(int dashboardId)
        : this(DashboardKind.Regular, dashboardId)
    {
    }

    public DashboardNavigationRequest(DashboardKind kind, int dashboardId)
    {
        if (!IsValidDashboardId(dashboardId))
        {
            throw new ArgumentOutOfRangeException(nameof(dashboardId));
        }

        if (!Enum.IsDefined(kind))
        {
            throw new ArgumentOutOfRangeException(nameof(kind));
        }

        Kind = kind;
        DashboardId = dashboardId;
    }

    public DashboardKind Kind { get; }

    public int DashboardId { get; }

    public static bool TryCreate(long dashboardId, out DashboardNavigationRequest request)
    {
        // The range test comes first so the int cast cannot wrap, e.g. 4294967297 would cast to 1
        // and pass.
        if (dashboardId is < int.MinValue or > int.MaxValue || !IsValidDashboardId((int)dashboardId))
        {
            request = default;
            return false;
        }

        request = new DashboardNavigationRequest((int)dashboardId);
        return true;
    }

    private static bool IsValidDashboardId(int dashboardId)
    {
        // Zero and negative ids are rejected.
        return dashboardId > 0;
    }
}
