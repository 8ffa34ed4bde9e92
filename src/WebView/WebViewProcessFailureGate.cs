/*
 * Returns true for the first process failure only; once disposed or shutting down it returns false
 * without using up that chance.
 */
namespace AgentDashboard.WebView;

internal sealed class WebViewProcessFailureGate
{
    private int _handled;

    public bool TryHandle(bool isDisposed, bool isShutdownRequested)
    {
        if (isDisposed || isShutdownRequested)
        {
            return false;
        }

        return Interlocked.Exchange(ref _handled, 1) == 0;
    }
}
