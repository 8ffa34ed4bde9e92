/*
 * Wraps one observer id issued by AuthenticationManager and forwards ownership claims, state marks
 * and navigation-completion reports to that manager under that id. Once Dispose has run, every
 * method returns without reaching the manager. Dispose hands the id back through ReleaseObserver
 * and does so only once.
 */
namespace AgentDashboard.Authentication;

public sealed class AuthenticationNavigationObserver : IDisposable
{
    private readonly AuthenticationManager _authenticationManager;
    /// <summary>
    /// Id under which the manager tracks this observer; every forwarded call passes it.
    /// </summary>
    private readonly long _observerId;
    private bool _disposed;

    internal AuthenticationNavigationObserver( AuthenticationManager authenticationManager, long observerId )
    {
        _authenticationManager = authenticationManager;
        _observerId = observerId;
    }

    public void AcquireOwnership()
    {
        if ( _disposed )
        {
            return;
        }

        _authenticationManager.AcquireOwnership( _observerId );
    }

    public void MarkAwaitingWebAuthentication()
    {
        if ( _disposed )
        {
            return;
        }

        _authenticationManager.MarkAwaitingWebAuthentication( _observerId );
    }

    public void MarkSignedOut()
    {
        if ( _disposed )
        {
            return;
        }

        _authenticationManager.MarkSignedOut( _observerId );
    }

    public void ReportNavigationCompleted(
        string uriString,
        bool isSuccess,
        bool isCancelled )
    {
        if ( _disposed )
        {
            return;
        }

        _authenticationManager.ReportNavigationCompleted(
            _observerId,
            uriString,
            isSuccess,
            isCancelled );
    }

    public void Dispose()
    {
        if ( _disposed )
        {
            return;
        }

        // The flag is set before ReleaseObserver, so a repeated Dispose, or any later call, is
        // ignored even if the release throws.
        _disposed = true;
        _authenticationManager.ReleaseObserver( _observerId );
    }
}
