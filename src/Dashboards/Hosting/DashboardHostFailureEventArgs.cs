/*
 * Carries a host failure to subscribers: the logged diagnostic event and the matching message for
 * the user.
 */
using AgentDashboard.Diagnostics;
using System;

namespace AgentDashboard.Dashboards.Hosting;

public sealed class DashboardHostFailureEventArgs : EventArgs
{
    public required AppDiagnosticEvent DiagnosticEvent { get; init; }

    public required AppUserMessage UserMessage { get; init; }
}
