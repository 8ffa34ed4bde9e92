/*
 * Owns one user's OIDC sign-in state: a cached access token and its expiry, a refresh-token
 * session mirrored to the token store, and that session's tenant. The public methods take one
 * semaphore before touching this state, so loading, refresh and interactive login never overlap. A
 * token request reuses the cached token while more than a minute remains, otherwise refreshes with
 * the stored refresh token, and opens a browser login only when no session exists or the refresh
 * fails. The tenant comes from the identity token's tenant_id claim, and switching the requested
 * tenant discards the saved session.
 */
using System.Text.Json;
using Duende.IdentityModel.Client;
using Duende.IdentityModel.OidcClient;
using Duende.IdentityModel.OidcClient.Browser;

namespace AgentDashboard.Authentication.Oidc;

public sealed class OidcSessionManager : IOidcSessionManager
{
    /// <summary>
    /// A token with less than this margin left is treated as expired; for example, one with 45
    /// seconds left fails the check (45 &lt; 60) and is refreshed.
    /// </summary>
    private static readonly TimeSpan RefreshMargin = TimeSpan.FromMinutes(1);

    private readonly OidcClient _client;
    private readonly IOidcTokenStore _tokenStore;
    /// <summary>
    /// Serializes all session work; SemaphoreSlim is used because the guarded sections await, which
    /// a lock statement cannot contain.
    /// </summary>
    private readonly SemaphoreSlim _sessionGate = new(1, 1);

    private string? _accessToken;
    private DateTimeOffset _accessTokenExpiration;
    private StoredOidcSession? _storedSession;
    /// <summary>
    /// Tenant sent as tenant_id on the next interactive login; if none was set, it is taken from
    /// the stored session on first load.
    /// </summary>
    private string? _loginTenant;
    /// <summary>
    /// Set after the first read of the store, so the file is read at most once per instance; later
    /// calls use the in-memory session even after it has been cleared.
    /// </summary>
    private bool _loaded;

    /// <summary>
    /// Read without the semaphore; it holds the tenant from the last restore, refresh or login and
    /// is null after sign-out or a failed refresh.
    /// </summary>
    public string? CurrentTenant { get; private set; }

    public OidcSessionManager(OidcSessionOptions options, SystemOidcBrowser browser, IOidcTokenStore tokenStore)
    {
        _tokenStore = tokenStore;
        // The injected browser handles the interactive step, opening the authorize URL and handing
        // back the redirect.
        _client = new OidcClient(new OidcClientOptions
        {
            Authority = options.Authority.ToString(),
            ClientId = options.ClientId,
            Scope = options.Scope,
            RedirectUri = options.RedirectUri,
            PostLogoutRedirectUri = options.PostLogoutRedirectUri,
            Browser = browser
        });
    }

    public async Task SetLoginTenantAsync(string? tenant, CancellationToken cancellationToken = default)
    {
        // Null or blank tenants are ignored, leaving the current tenant and session as they are.
        if (string.IsNullOrWhiteSpace(tenant))
            return;

        await _sessionGate.WaitAsync(cancellationToken);
        try
        {
            // Tenants are compared case-insensitively, so setting "ABC" and then "abc" changes
            // nothing.
            if (string.Equals(_loginTenant, tenant, StringComparison.OrdinalIgnoreCase))
                return;

            // A previously known tenant, whether requested or stored, means the cached token and
            // saved file may belong to another tenant, so all of it is discarded. On a fresh
            // instance, where nothing has been loaded yet, the store is left alone and any
            // mismatch is caught later in LoadSessionAsync.
            if (_loginTenant is not null || _storedSession?.Tenant is not null)
            {
                _accessToken = null;
                _accessTokenExpiration = default;
                _storedSession = null;
                CurrentTenant = null;
                _tokenStore.Clear();
            }

            _loginTenant = tenant;
        }
        finally
        {
            _sessionGate.Release();
        }
    }

    /// <summary>
    /// Takes the gate and delegates to GetAccessTokenCoreAsync, which GetTenantAsync also calls
    /// while it already holds the gate; SemaphoreSlim is not reentrant.
    /// </summary>
    public async Task<string> GetAccessTokenAsync(CancellationToken cancellationToken = default)
    {
        await _sessionGate.WaitAsync(cancellationToken);
        try
        {
            return await GetAccessTokenCoreAsync(cancellationToken);
        }
        finally
        {
            _sessionGate.Release();
        }
    }

    /// <summary>
    /// Tries to restore a session without opening a browser. It returns the tenant when a valid
    /// cached token exists or a refresh succeeds, and returns null otherwise.
    /// </summary>
    public async Task<string?> TryRestoreSessionAsync(CancellationToken cancellationToken = default)
    {
        await _sessionGate.WaitAsync(cancellationToken);
        try
        {
            await LoadSessionAsync(cancellationToken);
            if (_storedSession is null)
                return null;
            // Only the refresh token is persisted, so right after startup this check fails and the
            // refresh below runs.
            if (!string.IsNullOrEmpty(_accessToken) && _accessTokenExpiration > DateTimeOffset.UtcNow + RefreshMargin)
            {
                CurrentTenant = GetTenantFromIdentityToken(_storedSession.IdentityToken);
                return CurrentTenant;
            }
            if (await TryRefreshAsync(cancellationToken))
                return CurrentTenant;
            // A failed refresh has already cleared the stored session; clearing the login tenant
            // as well means the next login sends no tenant_id unless one is set again.
            _loginTenant = null;
            return null;
        }
        finally
        {
            _sessionGate.Release();
        }
    }

    /// <summary>
    /// Ensures a usable token first, which may trigger an interactive login, then reads the tenant
    /// from the stored identity token; throws if no tenant claim is found.
    /// </summary>
    public async Task<string?> GetTenantAsync(CancellationToken cancellationToken = default)
    {
        await _sessionGate.WaitAsync(cancellationToken);
        try
        {
            await GetAccessTokenCoreAsync(cancellationToken);
            CurrentTenant = GetTenantFromIdentityToken(_storedSession?.IdentityToken);
            return CurrentTenant;
        }
        finally
        {
            _sessionGate.Release();
        }
    }

    /// <summary>
    /// Clears only local state and deletes the saved file; no request is made to the OIDC server.
    /// </summary>
    public async Task SignOutAsync(CancellationToken cancellationToken = default)
    {
        await _sessionGate.WaitAsync(cancellationToken);
        try
        {
            _accessToken = null;
            _accessTokenExpiration = default;
            _storedSession = null;
            _loginTenant = null;
            CurrentTenant = null;
            _tokenStore.Clear();
        }
        finally
        {
            _sessionGate.Release();
        }
    }

    /// <summary>
    /// Reads the store once per instance and reconciles the saved session's tenant with the
    /// requested login tenant.
    /// </summary>
    private async Task LoadSessionAsync(CancellationToken cancellationToken)
    {
        if (_loaded)
            return;

        _storedSession = await _tokenStore.LoadAsync(cancellationToken);
        // A saved session for a different tenant is discarded; for example, stored "a" with login
        // tenant "b" clears the file, while stored "A" with login tenant "a" is kept.
        if (_storedSession?.Tenant is not null && _loginTenant is not null && !string.Equals(_storedSession.Tenant, _loginTenant, StringComparison.OrdinalIgnoreCase))
        {
            _storedSession = null;
            _tokenStore.Clear();
        }
        // When no tenant was requested, the saved session's tenant becomes the tenant for later
        // logins.
        _loginTenant ??= _storedSession?.Tenant;
        _loaded = true;
    }

    /// <summary>
    /// Tries the cached token, then a refresh, then an interactive login; each step runs only when
    /// the previous one cannot supply a token.
    /// </summary>
    private async Task<string> GetAccessTokenCoreAsync(CancellationToken cancellationToken)
    {
        await LoadSessionAsync(cancellationToken);
        if (!string.IsNullOrEmpty(_accessToken) && _accessTokenExpiration > DateTimeOffset.UtcNow + RefreshMargin)
            return _accessToken;
        // A refresh is attempted only when a stored session exists, because TryRefreshAsync
        // dereferences it.
        if (_storedSession is not null && await TryRefreshAsync(cancellationToken))
            return _accessToken!;

        return await LoginAsync(cancellationToken);
    }

    /// <summary>
    /// Exchanges the stored refresh token for new tokens. On an error response it drops the session
    /// and the file and returns false, so the caller falls back to login. Callers must ensure a
    /// stored session exists.
    /// </summary>
    private async Task<bool> TryRefreshAsync(CancellationToken cancellationToken)
    {
        var result = await _client.RefreshTokenAsync(_storedSession!.RefreshToken, new Parameters(), cancellationToken: cancellationToken);
        if (result.IsError)
        {
            _storedSession = null;
            CurrentTenant = null;
            _tokenStore.Clear();
            return false;
        }

        _accessToken = result.AccessToken;
        _accessTokenExpiration = result.AccessTokenExpiration;
        // A refresh response may omit a new refresh or identity token, so the previous ones are
        // kept. The tenant is recomputed from whichever identity token is kept, and this throws if
        // that token lacks tenant_id.
        _storedSession = new StoredOidcSession(
            string.IsNullOrWhiteSpace(result.RefreshToken) ? _storedSession.RefreshToken : result.RefreshToken,
            string.IsNullOrWhiteSpace(result.IdentityToken) ? _storedSession.IdentityToken : result.IdentityToken,
            GetTenantFromIdentityToken(string.IsNullOrWhiteSpace(result.IdentityToken) ? _storedSession.IdentityToken : result.IdentityToken));
        CurrentTenant = _storedSession.Tenant;
        // Saving after each refresh keeps a rotated refresh token on disk.
        await _tokenStore.SaveAsync(_storedSession, cancellationToken);
        return true;
    }

    private async Task<string> LoginAsync(CancellationToken cancellationToken)
    {
        var extraParameters = new Parameters();
        if (!string.IsNullOrWhiteSpace(_loginTenant))
        {
            // tenant_id is added to the front-channel request only when a login tenant is set.
            extraParameters.Add("tenant_id", _loginTenant);
        }

        var result = await _client.LoginAsync(new LoginRequest { FrontChannelExtraParameters = extraParameters }, cancellationToken);
        if (result.IsError)
            throw new InvalidOperationException($"OIDC login failed: {result.Error}");
        // Without a refresh token the session could not be restored or refreshed later, so the
        // login is rejected.
        if (string.IsNullOrWhiteSpace(result.RefreshToken))
            throw new InvalidOperationException("The OIDC server did not return a refresh token.");

        _accessToken = result.AccessToken;
        _accessTokenExpiration = result.AccessTokenExpiration;
        var loginTenant = GetTenantFromIdentityToken(result.IdentityToken);
        // The tenant taken from the issued identity token replaces the requested one.
        _loginTenant = loginTenant;
        CurrentTenant = loginTenant;
        _storedSession = new StoredOidcSession(result.RefreshToken, result.IdentityToken, loginTenant);
        await _tokenStore.SaveAsync(_storedSession, cancellationToken);
        return _accessToken;
    }

    /// <summary>
    /// Reads tenant_id from the identity token's payload, which is the second dot-separated
    /// segment, base64url-encoded JSON.
    /// </summary>
    private static string GetTenantFromIdentityToken(string? identityToken)
    {
        if (string.IsNullOrWhiteSpace(identityToken))
            throw new InvalidOperationException("The OIDC identity token does not contain a tenant claim.");

        var parts = identityToken.Split('.');
        if (parts.Length < 2)
            throw new InvalidOperationException("The OIDC identity token is malformed.");

        // Converts base64url to standard base64: "-" becomes "+" and "_" becomes "/".
        var payload = parts[1].Replace('-', '+').Replace('_', '/');
        // Pads to a multiple of four; for example, length 10 gives (4 - 10 % 4) % 4 = 2 "="
        // characters, and length 12 gives 0.
        payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
        try
        {
            using var document = JsonDocument.Parse(Convert.FromBase64String(payload));
            // Only a non-blank string claim counts; a numeric or empty value falls through to the
            // missing-claim error.
            if (document.RootElement.TryGetProperty("tenant_id", out var tenant) && tenant.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(tenant.GetString()))
                return tenant.GetString()!;
        }
        catch (Exception exception) when (exception is FormatException or JsonException)
        {
            throw new InvalidOperationException("The OIDC identity token payload is malformed.", exception);
        }

        throw new InvalidOperationException("The OIDC identity token does not contain a tenant claim.");
    }
}
