namespace AgentDashboard.UserMode.Coordination;

public interface IOverviewActivationService
{
    void Attach(IActivatable window);
    Task ActivateAsync(CancellationToken cancellationToken = default);
    Task HideAsync();
}
