/*
 * Exposes the current authentication state, an event raised when it changes, and a factory for
 * navigation observers.
 */
using Microsoft.Web.WebView2.Core;

namespace AgentDashboard.Authentication;

public interface IAuthenticationManager
{
    AuthenticationRuntimeState CurrentState { get; }

    event EventHandler<AuthenticationStateChangedEventArgs>? StateChanged;

    AuthenticationNavigationObserver CreateObserver();
}
