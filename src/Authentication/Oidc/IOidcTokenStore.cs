/*
 * Loads, saves and clears a single persisted OIDC session; load returns null when none exists.
 */
namespace AgentDashboard.Authentication.Oidc;

public interface IOidcTokenStore
{
    Task<StoredOidcSession?> LoadAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(StoredOidcSession session, CancellationToken cancellationToken = default);
    void Clear();
}
