using System;
using System.Collections.Generic;

namespace AgentDashboard.Diagnostics;

/// <summary>
/// Immutable runtime evidence for a safely described application event.
/// </summary>
public sealed record AppDiagnosticEvent(
    string Code,
    AppErrorCategory Category,
    string Operation,
    string Stage,
    AppErrorSeverity Severity,
    AppErrorImpact Impact,
    string CorrelationId,
    string SafeMessage,
    int? DashboardId = null,
    string? Outcome = null,
    IReadOnlyDictionary<string, string>? Context = null,
    Exception? Exception = null);
