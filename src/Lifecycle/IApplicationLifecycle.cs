/*
 * Reports and requests shutdown; a request takes a token-aware callback that closes the primary
 * window.
 */
namespace AgentDashboard.Lifecycle;

public interface IApplicationLifecycle
{
    bool IsShutdownRequested { get; }
    CancellationToken ShutdownToken { get; }
    Task RequestShutdownAsync(
        Func<CancellationToken, Task> closePrimaryWindowAsync,
        CancellationToken cancellationToken = default);
}
