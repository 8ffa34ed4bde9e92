/*
 * Reasons a dashboard window closes; explicit values keep each integer stable even if members are
 * reordered.
 */
namespace AgentDashboard.Dashboards.Windowing;

public enum DashboardWindowCloseReason
{
    ExplicitUserClose = 0,
    AgentReturnToOverview = 1,
    ApplicationShutdown = 2,
    SessionInvalidation = 3,
    FatalRuntimeCleanup = 4,
    LifecycleCloseAll = 5,
    CancellationCleanup = 6,
    HostNavigationReadinessFailure = 7,
    NativeDisposalFailure = 8,
    ReservationRollback = 9,
    RestorationCleanup = 10
}
