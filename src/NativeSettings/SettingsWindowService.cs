namespace AgentDashboard.NativeSettings;

public sealed class SettingsWindowService : ISettingsWindowService
{
    public SettingsWindowService(SettingsManager settingsManager) => throw new NotImplementedException();
    public Task<bool> OpenOrActivateAsync(System.Windows.Window owner) => throw new NotImplementedException();
    public Task CloseForSessionInvalidationAsync() => throw new NotImplementedException();
    public Task CloseForShutdownAsync() => throw new NotImplementedException();
}
