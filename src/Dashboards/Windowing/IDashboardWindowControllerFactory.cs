/*
 * Creates window controllers; the overloads default to discarding the kind and preferred monitor
 * and calling the parameterless Create.
 */
namespace AgentDashboard.Dashboards.Windowing;

public interface IDashboardWindowControllerFactory
{
    IDashboardWindowController Create();
    IDashboardWindowController Create(DashboardKind kind) => Create();
    IDashboardWindowController Create(DashboardKind kind, string dashboardPreferredMonitor) =>
        Create(kind);
}
