/*
 * A stand-in for the Elribex service at ElribexConnectUrl, not part of the product. It serves only
 * what Agent Dashboard asks of the service: OIDC (authorization code with PKCE, refresh tokens) that
 * signs every request in at once as one user of the requested tenant (tenant_id, else --tenant), the
 * redirect page that hands the code on to the elribex-agent-dashboard:// scheme, and the overview,
 * agent dashboard and dashboard pages, each refused without an access token it issued for the page's
 * tenant. Tokens live in memory until it stops.
 * Start: dotnet run --project stubs/ElribexService [-- --urls http://localhost:5000 --tenant demo]
 */
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ElribexService;
using Microsoft.AspNetCore.WebUtilities;

// The sign-in moves through three shared in-memory dictionaries. /connect/authorize stores the
// request under a new random code. /connect/token exchanges that code, after checking client,
// redirect URI and PKCE verifier, for a fresh access token, refresh token and id token. The same
// endpoint also trades a refresh token, removing it and issuing a new pair. GrantOf and ForTenant
// then look up the bearer access token to answer userinfo and the pages. The id token is signed
// with an RSA key made at startup and published by /.well-known/jwks under a random key id, so
// both change with every start.
const string Subject = "agent-dashboard-user";
const int AccessTokenLifetimeSeconds = 3600;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"]))
{
    builder.WebHost.UseUrls("http://localhost:5000");
}

var defaultTenant = builder.Configuration["tenant"] ?? "demo";
var app = builder.Build();

using var signingKey = RSA.Create(2048);
var keyId = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(8));
var codes = new ConcurrentDictionary<string, AuthorizationCode>();
var accessTokens = new ConcurrentDictionary<string, (Grant Grant, DateTimeOffset Expires)>();
var refreshTokens = new ConcurrentDictionary<string, Grant>();

app.MapGet("/.well-known/openid-configuration", (HttpRequest request) =>
{
    var issuer = IssuerOf(request);
    return Results.Json(new
    {
        issuer,
        authorization_endpoint = issuer + "/connect/authorize",
        token_endpoint = issuer + "/connect/token",
        userinfo_endpoint = issuer + "/connect/userinfo",
        jwks_uri = issuer + "/.well-known/jwks",
        response_types_supported = new[] { "code" },
        grant_types_supported = new[] { "authorization_code", "refresh_token" },
        subject_types_supported = new[] { "public" },
        id_token_signing_alg_values_supported = new[] { "RS256" },
        code_challenge_methods_supported = new[] { "S256" }
    });
});

app.MapGet("/.well-known/jwks", () =>
{
    var key = signingKey.ExportParameters(false);
    return Results.Json(new
    {
        keys = new[]
        {
            new { kty = "RSA", use = "sig", alg = "RS256", kid = keyId, n = Base64Url.EncodeToString(key.Modulus), e = Base64Url.EncodeToString(key.Exponent) }
        }
    });
});

app.MapGet("/connect/authorize", (HttpRequest request) =>
{
    var query = request.Query;
    string? clientId = query["client_id"], redirectUri = query["redirect_uri"], challenge = query["code_challenge"];
    if (query["response_type"] != "code" || string.IsNullOrEmpty(clientId) || string.IsNullOrEmpty(challenge) ||
        query["code_challenge_method"] != "S256" || !Uri.TryCreate(redirectUri, UriKind.Absolute, out _))
    {
        return Results.BadRequest("An authorization code request with client_id, redirect_uri and an S256 code challenge is expected.");
    }

    var tenant = string.IsNullOrWhiteSpace(query["tenant_id"]) ? defaultTenant : query["tenant_id"].ToString();
    var code = NewToken();
    codes[code] = new AuthorizationCode(redirectUri!, challenge, query["nonce"], new Grant(clientId, tenant, query["scope"]));
    return Results.Redirect(QueryHelpers.AddQueryString(redirectUri!, new Dictionary<string, string?> { ["code"] = code, ["state"] = query["state"] }));
});

app.MapPost("/connect/token", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    Grant? grant = null;
    string? nonce = null;
    switch (form["grant_type"].ToString())
    {
        case "authorization_code":
            // A code is taken away at its first use, whether that use passes or not.
            if (codes.TryRemove(form["code"].ToString(), out var code) &&
                code.Grant.ClientId == form["client_id"] &&
                code.RedirectUri == form["redirect_uri"] &&
                code.CodeChallenge == Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(form["code_verifier"].ToString()))))
            {
                grant = code.Grant;
                nonce = code.Nonce;
            }

            break;
        case "refresh_token":
            var presented = form["refresh_token"].ToString();
            if (refreshTokens.TryGetValue(presented, out var refreshed) &&
                refreshed.ClientId == form["client_id"] &&
                refreshTokens.TryRemove(presented, out _))
            {
                grant = refreshed;
            }

            break;
        default:
            return Results.BadRequest(new { error = "unsupported_grant_type" });
    }

    if (grant is null)
    {
        return Results.BadRequest(new { error = "invalid_grant" });
    }

    var now = DateTimeOffset.UtcNow;
    var expires = now.AddSeconds(AccessTokenLifetimeSeconds);
    var accessToken = NewToken();
    var refreshToken = NewToken();
    accessTokens[accessToken] = (grant, expires);
    refreshTokens[refreshToken] = grant;
    var claims = new Dictionary<string, object>
    {
        ["iss"] = IssuerOf(request),
        ["aud"] = grant.ClientId,
        ["sub"] = Subject,
        ["iat"] = now.ToUnixTimeSeconds(),
        ["exp"] = expires.ToUnixTimeSeconds(),
        ["tenant_id"] = grant.Tenant
    };
    if (nonce is not null)
    {
        claims["nonce"] = nonce;
    }

    return Results.Json(new
    {
        access_token = accessToken,
        token_type = "Bearer",
        expires_in = AccessTokenLifetimeSeconds,
        id_token = SignJwt(claims),
        refresh_token = refreshToken,
        scope = grant.Scope
    });
});

app.MapGet("/connect/userinfo", (HttpRequest request) =>
    GrantOf(request) is { } grant ? Results.Json(new { sub = Subject, tenant_id = grant.Tenant }) : Results.Unauthorized());

// The browser ends the sign-in here; the custom scheme starts the program's second instance, which
// forwards the link to the first.
app.MapGet("/auth/agent-dashboard/sign-in-complete", (HttpRequest request) =>
    Results.Redirect("elribex-agent-dashboard://oidc/sign-in-complete" + request.QueryString));

app.MapGet("/agent-dashboards/app", (HttpRequest request) =>
    ForTenant(request, tenant => Pages.Overview(tenant, Dashboard.All)));

app.MapGet("/agent-dashboards/app/id/{id:int}", (HttpRequest request, int id) =>
    ForTenant(request, tenant => Dashboard.Find(id, "agent") is { } dashboard
        ? Pages.Agent(tenant, dashboard, dashboard.Linked.Select(linked => Dashboard.Find(linked, "regular")!).ToList())
        : Results.NotFound()));

app.MapGet("/dashboards/{id:int}", (HttpRequest request, int id) =>
    ForTenant(request, tenant => Dashboard.Find(id, "regular") is { } dashboard ? Pages.Regular(dashboard) : Results.NotFound()));

app.Run();

string IssuerOf(HttpRequest request) => $"{request.Scheme}://{request.Host}";

static string NewToken() => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));

string SignJwt(Dictionary<string, object> claims)
{
    var content = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(new { alg = "RS256", typ = "JWT", kid = keyId })) + "." +
        Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(claims));
    var signature = signingKey.SignData(Encoding.ASCII.GetBytes(content), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    return content + "." + Base64Url.EncodeToString(signature);
}

Grant? GrantOf(HttpRequest request)
{
    var authorization = request.Headers.Authorization.ToString();
    return authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) &&
        accessTokens.TryGetValue(authorization["Bearer ".Length..].Trim(), out var issued) &&
        issued.Expires > DateTimeOffset.UtcNow
            ? issued.Grant
            : null;
}

// A page loads only with an access token issued for its tenant query value.
IResult ForTenant(HttpRequest request, Func<string, IResult> page)
{
    var tenant = request.Query["tenant"].ToString();
    return GrantOf(request) is { } grant && string.Equals(grant.Tenant, tenant, StringComparison.OrdinalIgnoreCase)
        ? page(tenant)
        : Results.Unauthorized();
}

record Grant(string ClientId, string Tenant, string? Scope);

record AuthorizationCode(string RedirectUri, string CodeChallenge, string? Nonce, Grant Grant);
