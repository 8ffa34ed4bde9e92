/*
 * Contract for choosing a login tenant, restoring a persisted session, getting access tokens and
 * the tenant, and signing out; CurrentTenant holds the last resolved tenant.
 */
namespace AgentDashboard.Authentication.Oidc;

public interface IOidcSessionManager
{
    Task SetLoginTenantAsync(string? tenant, CancellationToken cancellationToken = default);
    Task<string?> TryRestoreSessionAsync(CancellationToken cancellationToken = default);
    Task<string> GetAccessTokenAsync(CancellationToken cancellationToken = default);
    Task<string?> GetTenantAsync(CancellationToken cancellationToken = default);
    string? CurrentTenant { get; }
    Task SignOutAsync(CancellationToken cancellationToken = default);
}
