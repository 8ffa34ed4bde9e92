namespace AgentDashboard.UserMode.Coordination;

public sealed class OverviewActivationService : IOverviewActivationService
{
    public void Attach(IActivatable window) => throw new NotImplementedException();
    public Task ActivateAsync(CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task HideAsync() => throw new NotImplementedException();
}
