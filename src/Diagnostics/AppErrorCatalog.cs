/*
 * Builds the fixed diagnostic events and user-facing messages for each known failure kind, and
 * holds no state. Each failure has an event factory, and most also have a message factory that
 * uses the same error code. The caller creates one correlation id and passes it to both, so the
 * reference code the user sees matches the logged event. Events carry an English safe message,
 * severity, impact, outcome and the optional exception. Messages carry a Dutch title and text.
 * Shutdown and protocol-activation failures have an event here but no user message.
 */
using AgentDashboard.Bootstrap;

namespace AgentDashboard.Diagnostics;

public static class AppErrorCatalog
{
    /// <summary>
    /// The stage is the bootstrap state's string form, so stage values follow that type rather than
    /// a literal written here; this is the only event with FatalStartup impact.
    /// </summary>
    public static AppDiagnosticEvent BootstrapFailure(BootstrapState state, string correlationId, Exception exception) =>
        new(
            Code: "AGD-CFG-001",
            Category: AppErrorCategory.Configuration,
            Operation: "Bootstrap",
            Stage: state.ToString(),
            Severity: AppErrorSeverity.Error,
            Impact: AppErrorImpact.FatalStartup,
            CorrelationId: correlationId,
            SafeMessage: "The application could not start because its configuration or startup setup is not valid.",
            Outcome: "Failed",
            Exception: exception);

    /// <summary>
    /// Shares code AGD-CFG-001 with BootstrapFailure; pass the same correlation id used for the
    /// event so the shown reference code links to it.
    /// </summary>
    public static AppUserMessage BootstrapFailureMessage(string correlationId) =>
        new(
            Code: "AGD-CFG-001",
            Title: "Agent Dashboard kon niet starten",
            Message: "De toepassing kon niet worden gestart door een configuratie- of opstartprobleem. Controleer de configuratie of neem contact op met support.",
            CorrelationId: correlationId,
            Category: AppErrorCategory.Configuration);

    /// <summary>
    /// Raised when forwarding an activation to an already running instance fails at the named-pipe
    /// client send; marked Recoverable rather than fatal.
    /// </summary>
    public static AppDiagnosticEvent ExistingInstanceForwardFailure(string correlationId, Exception exception) =>
        new(
            Code: "AGD-WIN-001",
            Category: AppErrorCategory.Window,
            Operation: "SingleInstanceForward",
            Stage: "NamedPipeClientSend",
            Severity: AppErrorSeverity.Error,
            Impact: AppErrorImpact.Recoverable,
            CorrelationId: correlationId,
            SafeMessage: "The running application instance could not be activated through the single-instance forwarding path.",
            Outcome: "Failed",
            Exception: exception);

    public static AppUserMessage ExistingInstanceForwardFailureMessage(string correlationId) =>
        new(
            Code: "AGD-WIN-001",
            Title: "Bestaande sessie kon niet worden geactiveerd",
            Message: "De al geopende Agent Dashboard-sessie kon niet worden aangestuurd. Sluit de toepassing volledig en probeer het opnieuw als dit probleem terugkomt.",
            CorrelationId: correlationId,
            Category: AppErrorCategory.Window);

    /// <summary>
    /// Logged as a Warning with outcome Rejected; the catalog has no AGD-WIN-002 message, so this
    /// failure produces no dialog text from here.
    /// </summary>
    public static AppDiagnosticEvent ProtocolActivationFailure(string correlationId, Exception exception) =>
        new(
            Code: "AGD-WIN-002",
            Category: AppErrorCategory.Window,
            Operation: "ProtocolActivation",
            Stage: "ParseOrDispatch",
            Severity: AppErrorSeverity.Warning,
            Impact: AppErrorImpact.Recoverable,
            CorrelationId: correlationId,
            SafeMessage: "An incoming protocol or forwarded activation request could not be processed.",
            Outcome: "Rejected",
            Exception: exception);

    /// <summary>
    /// The caller's window name becomes the Operation and is also interpolated into the safe
    /// message, so it appears in logged text; the stage is caller-supplied too.
    /// </summary>
    public static AppDiagnosticEvent AgentDashboardWebViewFailure(
        string windowName,
        string stage,
        string correlationId,
        Exception exception) =>
        new(
            Code: "AGD-WVW-001",
            Category: AppErrorCategory.WebView,
            Operation: windowName,
            Stage: stage,
            Severity: AppErrorSeverity.Error,
            Impact: AppErrorImpact.Recoverable,
            CorrelationId: correlationId,
            SafeMessage: $"{windowName} could not initialize its embedded browser content safely.",
            Outcome: "Failed",
            Exception: exception);

    public static AppUserMessage AgentDashboardWebViewFailureMessage(string correlationId) =>
        new(
            Code: "AGD-WVW-001",
            Title: "Agent Dashboard kon niet worden geladen",
            Message: "De ingebouwde inhoud kon niet correct worden geladen. Sluit de toepassing en probeer het opnieuw als dit probleem terugkomt.",
            CorrelationId: correlationId,
            Category: AppErrorCategory.WebView);

    /// <summary>
    /// The only event here built without an exception; the invalidation is a state change, recorded
    /// with outcome Invalidated.
    /// </summary>
    public static AppDiagnosticEvent AuthenticationInvalidated(string correlationId) =>
        new(
            Code: "AGD-AUT-001",
            Category: AppErrorCategory.Authentication,
            Operation: "AuthenticationState",
            Stage: "RuntimeNotReady",
            Severity: AppErrorSeverity.Warning,
            Impact: AppErrorImpact.Recoverable,
            CorrelationId: correlationId,
            SafeMessage: "The authenticated Agent Dashboard runtime is no longer available.",
            Outcome: "Invalidated");

    public static AppUserMessage AuthenticationInvalidatedMessage(string correlationId) =>
        new(
            Code: "AGD-AUT-001",
            Title: "Sessie niet meer beschikbaar",
            Message: "Je aangemelde sessie is niet meer beschikbaar. Meld je opnieuw aan in het ingebouwde venster als daarom wordt gevraagd.",
            CorrelationId: correlationId,
            Category: AppErrorCategory.Authentication);

    /// <summary>
    /// The code depends on category: WebView gives AGD-WVW-002, and any other category, including
    /// the default Window, gives AGD-WIN-003. The dashboard id is nullable for failures where no id
    /// is known. IsolatedWindow impact marks the failure as limited to that one dashboard window.
    /// </summary>
    public static AppDiagnosticEvent DashboardOpenFailure(
        string stage,
        int? dashboardId,
        string correlationId,
        Exception exception,
        AppErrorCategory category = AppErrorCategory.Window) =>
        new(
            Code: category == AppErrorCategory.WebView
                ? "AGD-WVW-002"
                : "AGD-WIN-003",
            Category: category,
            Operation: "DashboardOpen",
            Stage: stage,
            Severity: AppErrorSeverity.Error,
            Impact: AppErrorImpact.IsolatedWindow,
            CorrelationId: correlationId,
            SafeMessage: "The selected regular dashboard could not be opened in its native window.",
            DashboardId: dashboardId,
            Outcome: "Failed",
            Exception: exception);

    /// <summary>
    /// Always uses AGD-WIN-003, even when the matching event was AGD-WVW-002 for a WebView
    /// category; the shared correlation id still links the two.
    /// </summary>
    public static AppUserMessage DashboardOpenFailureMessage(string correlationId) =>
        new(
            Code: "AGD-WIN-003",
            Title: "Dashboard kon niet worden geopend",
            Message: "Het geselecteerde dashboard kon niet worden geopend. Het Agent Dashboard blijft beschikbaar.",
            CorrelationId: correlationId,
            Category: AppErrorCategory.Window);

    /// <summary>
    /// The exception is optional, so a load that fails without throwing can still be reported.
    /// </summary>
    public static AppDiagnosticEvent DashboardLoadFailure(
        string stage,
        int? dashboardId,
        string correlationId,
        Exception? exception = null) =>
        new(
            Code: "AGD-WVW-003",
            Category: AppErrorCategory.WebView,
            Operation: "DashboardLoad",
            Stage: stage,
            Severity: AppErrorSeverity.Error,
            Impact: AppErrorImpact.IsolatedWindow,
            CorrelationId: correlationId,
            SafeMessage: "The selected regular dashboard window could not finish loading protected content.",
            DashboardId: dashboardId,
            Outcome: "Failed",
            Exception: exception);

    public static AppUserMessage DashboardLoadFailureMessage(string correlationId) =>
        new(
            Code: "AGD-WVW-003",
            Title: "Dashboard kon niet worden geladen",
            Message: "Het geselecteerde dashboard kon niet volledig worden geladen. Het Agent Dashboard blijft beschikbaar.",
            CorrelationId: correlationId,
            Category: AppErrorCategory.WebView);

    /// <summary>
    /// The lifecycle manager below uses this for its DashboardCleanup, PrimaryWindowClose and
    /// ProtectedContentClose stages, always as a Recoverable warning.
    /// </summary>
    public static AppDiagnosticEvent ShutdownFailure(string stage, string correlationId, Exception exception) =>
        new(
            Code: "AGD-SHT-001",
            Category: AppErrorCategory.Shutdown,
            Operation: "Shutdown",
            Stage: stage,
            Severity: AppErrorSeverity.Warning,
            Impact: AppErrorImpact.Recoverable,
            CorrelationId: correlationId,
            SafeMessage: "A cleanup step failed while the application was shutting down.",
            Outcome: "Failed",
            Exception: exception);
}
