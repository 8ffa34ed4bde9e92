/*
 * Event payloads that the WebView adapter raises to the host. The host writes Cancel and Deny back
 * to block a navigation or refuse a permission, and reports a load failure only when IsSuccess and
 * IsCancelled are both false.
 */
using AgentDashboard.Dashboards.Popups;
using System;

namespace AgentDashboard.Dashboards.Hosting;

public sealed class DashboardNavigationCompletedEventArgs : EventArgs
{
    public required bool IsSuccess { get; init; }

    public required bool IsCancelled { get; init; }

    public ulong NavigationId { get; init; }
}

public sealed class DashboardNavigationStartingEventArgs : EventArgs
{
    public required string UriString { get; init; }

    public ulong NavigationId { get; init; }

    public bool Cancel { get; set; }
}

public sealed class DashboardPermissionRequestedEventArgs : EventArgs
{
    public bool Deny { get; set; }
}
