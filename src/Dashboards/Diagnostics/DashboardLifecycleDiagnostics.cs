/*
 * Writes dashboard lifecycle diagnostics through a BootstrapLogger of its own that records
 * Information and above in the configured or default log directory. Trace turns a stage and an
 * optional exception into an event and passes it to Report. NullDashboardLifecycleDiagnostics is a
 * single shared instance that still creates correlation ids but drops every trace and report.
 */
using AgentDashboard.Bootstrap.Diagnostics;
using AgentDashboard.Diagnostics;
using Microsoft.Extensions.Configuration;

namespace AgentDashboard.Dashboards.Diagnostics;

public sealed class DashboardLifecycleDiagnostics : IDashboardLifecycleDiagnostics
{
    private readonly BootstrapLogger _logger;

    /// <summary>
    /// Only the log directory comes from configuration; the level is fixed at Information, below
    /// the Warning default used at startup, so traces without an exception are written.
    /// </summary>
    public DashboardLifecycleDiagnostics(IConfiguration configuration)
        => _logger = new BootstrapLogger(new BootstrapLoggingOptions
        {
            LogDirectory = configuration["Logging:LogDirectory"]
                ?? BootstrapLogger.GetDefaultLogDirectory(),
            MinimumLevel = BootstrapLogLevel.Information
        });

    public string CreateCorrelationId() => DiagnosticCorrelation.Create();

    /// <summary>
    /// With no exception the event is TRACE, System, Information, LocalComponent, "Observed"; an
    /// OperationCanceledException, including derived types, gives CANCEL, ApplicationFlow, Error,
    /// BlockedAction, "Cancelled"; any other exception gives TRACE, System, Error, LocalComponent,
    /// "Failed". A missing correlation id is replaced by a fresh one.
    /// </summary>
    public void Trace(
        string stage,
        int? dashboardId = null,
        string? correlationId = null,
        Exception? exception = null)
        => Report(new AppDiagnosticEvent(
            exception is OperationCanceledException ? "AGD-SYS-CANCEL" : "AGD-SYS-TRACE",
            exception is OperationCanceledException
                ? AppErrorCategory.ApplicationFlow
                : AppErrorCategory.System,
            "Lifecycle",
            stage,
            exception is null ? AppErrorSeverity.Information : AppErrorSeverity.Error,
            exception is OperationCanceledException ? AppErrorImpact.BlockedAction : AppErrorImpact.LocalComponent,
            correlationId ?? CreateCorrelationId(),
            "A lifecycle stage was recorded for the desktop runtime.",
            dashboardId,
            exception is OperationCanceledException ? "Cancelled" : exception is null ? "Observed" : "Failed",
            Exception: exception));

    public void Report(AppDiagnosticEvent diagnosticEvent)
        => _logger.LogDiagnostic(diagnosticEvent);
}

public sealed class NullDashboardLifecycleDiagnostics : IDashboardLifecycleDiagnostics
{
    /// <summary>
    /// The private constructor leaves Instance as the only way to obtain this type.
    /// </summary>
    private NullDashboardLifecycleDiagnostics()
    {
    }

    public static NullDashboardLifecycleDiagnostics Instance { get; } = new();

    /// <summary>
    /// Real ids are still produced so callers can pass them along even when nothing is logged.
    /// </summary>
    public string CreateCorrelationId() => DiagnosticCorrelation.Create();

    public void Trace(
        string stage,
        int? dashboardId = null,
        string? correlationId = null,
        Exception? exception = null)
    {
    }

    public void Report(AppDiagnosticEvent diagnosticEvent)
    {
    }
}
