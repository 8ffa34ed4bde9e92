/*
 * Creates correlation IDs and records dashboard lifecycle events, either as named traces with
 * optional dashboard, correlation and exception data, or as diagnostic events.
 */
using AgentDashboard.Diagnostics;

namespace AgentDashboard.Dashboards.Diagnostics;

public interface IDashboardLifecycleDiagnostics
{
    string CreateCorrelationId();

    void Trace(string eventName, int? dashboardId = null, string? correlationId = null, Exception? exception = null);
    void Report(AppDiagnosticEvent diagnosticEvent);
}
