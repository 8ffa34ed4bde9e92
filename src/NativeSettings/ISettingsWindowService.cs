/*
 * Opens settings for an owner window and closes it on invalidation or shutdown.
 */
namespace AgentDashboard.NativeSettings;

public interface ISettingsWindowService
{
    Task<bool> OpenOrActivateAsync(System.Windows.Window owner);
    Task CloseForSessionInvalidationAsync();
    Task CloseForShutdownAsync();
}
