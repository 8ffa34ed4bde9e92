namespace AgentDashboard.Authentication.Oidc;

/// <summary>
/// OIDC session state persisted for silent sign-in across starter application launches.
/// </summary>
/// <remarks>
/// This sample stores only the refresh token, identity token, and tenant identifier
/// required to recreate an OIDC session after the WPF host restarts.
/// </remarks>
/// <param name="RefreshToken">OIDC refresh token used for silent authentication.</param>
/// <param name="IdentityToken">OIDC identity token containing claims presented at logout.</param>
/// <param name="Tenant">
/// Tenant identifier captured from the authenticated ElribexConnect user.
/// </param>
public sealed record StoredOidcSession(
    string RefreshToken,
    string IdentityToken,
    string Tenant);
