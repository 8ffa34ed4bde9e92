/*
 * Tests the sign-in pieces in isolation. The callback coordinator lets a pending sign-in wait be
 * completed by a protocol link. The session manager's restore, tenant switch and sign-out run
 * against a token store double. The authentication manager's runtime state is driven by navigation
 * reports from observers. The store double counts its Clear calls, which is how these tests see
 * whether a saved session was discarded.
 */
using AgentDashboard.Authentication;
using AgentDashboard.Authentication.Oidc;
using Microsoft.Extensions.Configuration;

namespace AgentDashboard.Tests;

public class AuthenticationTests
{
    /// <summary>
    /// Service origin shared by the session configuration and the readiness classifier; a
    /// successful navigation to another host does not count as ready.
    /// </summary>
    private const string Service = "https://connect.example";

    [Fact]
    public async Task CallbackLinkEndsTheSignInWait()
    {
        var coordinator = new OidcCallbackCoordinator();
        // Started but not awaited, so this wait stays pending while the checks below run.
        var wait = coordinator.WaitForCallbackAsync(TimeSpan.FromMinutes(1), CancellationToken.None);

        // A dashboard protocol link is not a sign-in callback: TryComplete refuses it and the wait
        // continues.
        Assert.False(coordinator.TryComplete("agent-dashboard://tenant/id/1"));
        // Only one wait may be pending; asking for another while it is open throws instead of
        // replacing it.
        await Assert.ThrowsAsync<InvalidOperationException>(() => coordinator.WaitForCallbackAsync(TimeSpan.FromMinutes(1), CancellationToken.None));
        Assert.True(coordinator.TryComplete("elribex-agent-dashboard://oidc/callback?code=abc"));

        // The awaited result is the callback link passed to TryComplete, query included.
        Assert.Equal("elribex-agent-dashboard://oidc/callback?code=abc", await wait);
    }

    [Fact]
    public async Task SignInWaitTimesOut()
    {
        var coordinator = new OidcCallbackCoordinator();

        // With a 20 ms timeout and no callback, the wait ends in cancellation; ThrowsAnyAsync also
        // accepts derived types such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => coordinator.WaitForCallbackAsync(TimeSpan.FromMilliseconds(20), CancellationToken.None));
        _ = coordinator.WaitForCallbackAsync(TimeSpan.FromMinutes(1), CancellationToken.None);
    }

    [Fact]
    public async Task WithoutStoredSessionNothingIsRestored()
    {
        var store = new TokenStoreDouble(null);

        // With no saved session, restore yields null and leaves the store uncleared.
        Assert.Null(await CreateSessionManager(store).TryRestoreSessionAsync());
        Assert.Equal(0, store.Clears);
    }

    [Fact]
    public async Task LoginTenantOtherThanTheStoredOneClearsTheStoredSession()
    {
        var store = new TokenStoreDouble(new StoredOidcSession("refresh", "id-token", "tenant-a"));
        var sessionManager = CreateSessionManager(store);

        // Choosing a tenant other than the saved one makes restore discard the session: the store
        // is cleared once and no tenant is current.
        await sessionManager.SetLoginTenantAsync("tenant-b");

        Assert.Null(await sessionManager.TryRestoreSessionAsync());
        Assert.Equal(1, store.Clears);
        Assert.Null(sessionManager.CurrentTenant);
    }

    [Fact]
    public async Task SignOutClearsTheStore()
    {
        var store = new TokenStoreDouble(new StoredOidcSession("refresh", "id-token", "tenant-a"));

        // Sign-out with no prior restore still clears the stored session once.
        await CreateSessionManager(store).SignOutAsync();

        Assert.Equal(1, store.Clears);
    }

    [Fact]
    public void OwnerNavigationsDriveTheRuntimeState()
    {
        var manager = new AuthenticationManager(new AuthenticationRuntimeReadinessClassifier(new Uri(Service)));
        var changes = new List<AuthenticationRuntimeState>();
        // Every change is recorded in order, so the final assertion checks the whole sequence, not
        // just the end state.
        manager.StateChanged += (_, args) => changes.Add(args.CurrentState);
        var owner = manager.CreateObserver();
        var other = manager.CreateObserver();
        // Only the owning observer moves the state; the other observer's failed navigation below
        // changes nothing.
        owner.AcquireOwnership();

        owner.ReportNavigationCompleted($"{Service}/connect/authorize", isSuccess: true, isCancelled: false);
        owner.ReportNavigationCompleted($"{Service}/agent-dashboards/app?tenant=t", isSuccess: true, isCancelled: false);
        other.ReportNavigationCompleted($"{Service}/other", isSuccess: false, isCancelled: false);
        Assert.Equal(AuthenticationRuntimeState.AgentDashboardRuntimeReady, manager.CurrentState);
        // A cancelled navigation, a failed one and a success on another host give
        // NavigationCancelled, Failed and NavigationNotReady in turn.
        owner.ReportNavigationCompleted($"{Service}/agent-dashboards/app", isSuccess: false, isCancelled: true);
        owner.ReportNavigationCompleted($"{Service}/agent-dashboards/app", isSuccess: false, isCancelled: false);
        owner.ReportNavigationCompleted("https://elsewhere.example/agent-dashboards/app", isSuccess: true, isCancelled: false);
        other.Dispose();
        Assert.Equal(AuthenticationRuntimeState.NavigationNotReady, manager.CurrentState);
        // MarkSignedOut gives SignedOut; disposing the owner then reports NavigationNotReady, the
        // last recorded change.
        owner.MarkSignedOut();
        owner.Dispose();

        Assert.Equal(
            [
                AuthenticationRuntimeState.AwaitingWebAuthentication,
                AuthenticationRuntimeState.AgentDashboardRuntimeReady,
                AuthenticationRuntimeState.NavigationCancelled,
                AuthenticationRuntimeState.Failed,
                AuthenticationRuntimeState.NavigationNotReady,
                AuthenticationRuntimeState.SignedOut,
                AuthenticationRuntimeState.NavigationNotReady
            ],
            changes);
    }

    /// <summary>
    /// Each call builds its own coordinator and browser, with a configuration holding only the
    /// service URL key.
    /// </summary>
    private static OidcSessionManager CreateSessionManager(IOidcTokenStore store)
    {
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["ElribexConnectUrl"] = Service })
            .Build();
        return new OidcSessionManager(
            OidcSessionOptions.FromConfiguration(configuration),
            new SystemOidcBrowser(new OidcCallbackCoordinator()),
            store);
    }

    /// <summary>
    /// Returns the captured session on load and counts clears; Clear nulls the session so later
    /// loads return nothing, and SaveAsync keeps nothing.
    /// </summary>
    private sealed class TokenStoreDouble(StoredOidcSession? session) : IOidcTokenStore
    {
        public int Clears { get; private set; }

        public Task<StoredOidcSession?> LoadAsync(CancellationToken cancellationToken = default) => Task.FromResult(session);

        public Task SaveAsync(StoredOidcSession session, CancellationToken cancellationToken = default) => Task.CompletedTask;

        public void Clear()
        {
            Clears++;
            session = null;
        }
    }
}
