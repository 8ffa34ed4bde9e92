/*
 * Receives notifications about overview availability and readiness that drive startup dashboard
 * restoration, exposes its state, and can skip a pending restoration.
 */
namespace AgentDashboard.Bootstrap.Restoration;

public interface IStartupDashboardRestorationCoordinator
{
    StartupDashboardRestorationState State { get; }

    void NotifyOverviewAvailable();

    void NotifyOverviewUnavailable();

    Task NotifyOverviewReadyAsync();

    void SkipPendingRestoration();
}
