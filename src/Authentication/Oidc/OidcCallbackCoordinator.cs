/*
 * Pairs one pending login wait with the redirect link that arrives through the custom scheme:
 * WaitForCallbackAsync claims the single slot, TryComplete fills it with a matching link, and
 * WaitAsync empties it once the wait ends by result, timeout or cancellation.
 */
namespace AgentDashboard.Authentication.Oidc;

public sealed class OidcCallbackCoordinator
{
    private readonly object _sync = new();
    private TaskCompletionSource<string>? _pendingCallback;

    public Task<string> WaitForCallbackAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        lock (_sync)
        {
            if (_pendingCallback is not null)
            {
                throw new InvalidOperationException("An OIDC authorization request is already active.");
            }

            // Continuations run off the thread that calls TrySetResult, which is holding _sync at
            // that point.
            _pendingCallback = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            return WaitAsync(_pendingCallback, timeout, cancellationToken);
        }
    }

    public bool TryComplete(string callbackUri)
    {
        if (!IsOidcCallback(callbackUri)) return false;
        lock (_sync)
        {
            // A matching link with no pending wait still returns true and is dropped.
            _pendingCallback?.TrySetResult(callbackUri);
            return true;
        }
    }

    public static bool IsOidcCallback(string? value)
    {
        // Null or relative values fail TryCreate, and scheme and host are compared ignoring case.
        return Uri.TryCreate(value, UriKind.Absolute, out var uri)
            && uri.Scheme.Equals("elribex-agent-dashboard", StringComparison.OrdinalIgnoreCase)
            && uri.Host.Equals("oidc", StringComparison.OrdinalIgnoreCase);
    }

    private async Task<string> WaitAsync(TaskCompletionSource<string> completion, TimeSpan timeout, CancellationToken cancellationToken)
    {
        try
        {
            using var timeoutSource = new CancellationTokenSource(timeout);
            using var linkedSource = CancellationTokenSource.CreateLinkedTokenSource(timeoutSource.Token, cancellationToken);
            // A timeout or cancellation ends the wait with OperationCanceledException.
            return await completion.Task.WaitAsync(linkedSource.Token);
        }
        finally
        {
            lock (_sync)
            {
                // Clears the slot only if it still holds this wait's source.
                if (ReferenceEquals(_pendingCallback, completion))
                    _pendingCallback = null;
            }
        }
    }
}
