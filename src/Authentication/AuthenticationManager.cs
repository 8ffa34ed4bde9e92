/*
 * Tracks the sign-in state of an embedded web page and tells listeners when that state changes.
 * Observers get increasing ids from CreateObserver, and whichever one last called AcquireOwnership
 * becomes the only one whose reports count. Reports from any other observer are ignored.
 * Successful navigations are sorted into states by the classifier, while failed ones become
 * cancelled or failed without checking the URI. One lock guards the state and the active id, but
 * events are raised after the lock is released.
 */
namespace AgentDashboard.Authentication;

public sealed class AuthenticationManager : IAuthenticationManager
{
    private readonly IAuthenticationRuntimeReadinessClassifier _classifier;
    private readonly object _syncRoot = new();
    private AuthenticationRuntimeState _state;
    private long _nextObserverId;
    /// <summary>
    /// Null means no observer owns the state, and every report is then ignored.
    /// </summary>
    private long? _activeObserverId;

    public AuthenticationManager(IAuthenticationRuntimeReadinessClassifier classifier)
    {
        _classifier = classifier;
    }

    public AuthenticationRuntimeState CurrentState
    {
        get
        {
            lock (_syncRoot)
            {
                return _state;
            }
        }
    }

    public event EventHandler<AuthenticationStateChangedEventArgs>? StateChanged;

    /// <summary>
    /// Only hands out an id. The new observer has no effect until it calls AcquireOwnership.
    /// </summary>
    public AuthenticationNavigationObserver CreateObserver()
    {
        long observerId;
        lock (_syncRoot)
        {
            observerId = ++_nextObserverId;
        }

        return new AuthenticationNavigationObserver(this, observerId);
    }

    /// <summary>
    /// The last caller wins and there is no check. For example, if observers 1 and 2 both acquire,
    /// then 2 owns the state and 1's later reports are dropped.
    /// </summary>
    internal void AcquireOwnership(long observerId)
    {
        lock (_syncRoot)
        {
            _activeObserverId = observerId;
        }
    }

    internal void MarkAwaitingWebAuthentication(long observerId)
    {
        if (!IsActiveObserver(observerId))
        {
            return;
        }

        UpdateState(AuthenticationRuntimeState.AwaitingWebAuthentication);
    }

    internal void MarkSignedOut(long observerId)
    {
        if (!IsActiveObserver(observerId))
        {
            return;
        }

        UpdateState(AuthenticationRuntimeState.SignedOut);
    }

    internal void ReportNavigationCompleted(
        long observerId,
        string uriString,
        bool isSuccess,
        bool isCancelled)
    {
        if (!IsActiveObserver(observerId))
        {
            return;
        }

        // On a failed navigation the cancel flag picks the state, and the URI is never classified.
        if (!isSuccess)
        {
            UpdateState(isCancelled
                ? AuthenticationRuntimeState.NavigationCancelled
                : AuthenticationRuntimeState.Failed);
            return;
        }

        var classification = _classifier.Classify(uriString);
        switch (classification)
        {
            case AuthenticationNavigationOutcome.AwaitingWebAuthentication:
                UpdateState(AuthenticationRuntimeState.AwaitingWebAuthentication);
                break;

            case AuthenticationNavigationOutcome.AgentDashboardRuntimeReady:
                UpdateState(AuthenticationRuntimeState.AgentDashboardRuntimeReady);
                break;

            // Any outcome the classifier returns that is not named above counts as not ready.
            default:
                UpdateState(AuthenticationRuntimeState.NavigationNotReady);
                break;
        }
    }

    /// <summary>
    /// A release from an observer that has already been replaced does nothing. Only the current
    /// owner's release clears ownership and resets the state to NavigationNotReady.
    /// </summary>
    internal void ReleaseObserver(long observerId)
    {
        var shouldReset = false;
        lock (_syncRoot)
        {
            if (_activeObserverId == observerId)
            {
                _activeObserverId = null;
                shouldReset = true;
            }
        }

        if (shouldReset)
        {
            UpdateState(AuthenticationRuntimeState.NavigationNotReady);
        }
    }

    private bool IsActiveObserver(long observerId)
    {
        lock (_syncRoot)
        {
            return _activeObserverId == observerId;
        }
    }

    private void UpdateState(AuthenticationRuntimeState newState)
    {
        AuthenticationStateChangedEventArgs? eventArgs = null;

        lock (_syncRoot)
        {
            // If the state has not changed, no event is raised, so listeners only ever see real
            // transitions.
            if (_state == newState)
            {
                return;
            }

            var previousState = _state;
            _state = newState;
            eventArgs = new AuthenticationStateChangedEventArgs
            {
                PreviousState = previousState,
                CurrentState = newState
            };
        }

        // This runs outside the lock, so handlers run without it held and can read CurrentState.
        StateChanged?.Invoke(this, eventArgs);
    }
}
