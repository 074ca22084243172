// A stand-in for the sign-in broker (an OpenID Connect server that issues and exchanges RS256 tokens) and for the
// User Management service, for running the example and trying the library. Clients, users and the capabilities
// each group grants come from data.json; the signing key is made at start, and published catalogs and refresh
// tokens are held in memory.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using Cyrodor.UserManagement.AspNetCore;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

const string ExchangeGrant = "urn:ietf:params:oauth:grant-type:token-exchange";
const string RefreshTokenType = "urn:ietf:params:oauth:token-type:refresh_token";
var data = JsonSerializer.Deserialize<Data>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")), JsonSerializerOptions.Web)!;
var key = new RsaSecurityKey(RSA.Create(2048)) { KeyId = Guid.NewGuid().ToString("N") };
var tokens = new JsonWebTokenHandler();
var catalogs = new ConcurrentDictionary<string, CatalogDocument>();
var refreshTokens = new ConcurrentDictionary<string, (string Client, string Subject, string Audience)>();
var app = WebApplication.CreateBuilder(args).Build();

// The issuer follows the address the caller used, so no address is fixed here.
string Issuer(HttpRequest request, string realm) => $"{request.Scheme}://{request.Host}{request.PathBase}/realms/{realm}";

async Task<string?> SubjectOf(string? token, string? issuer = null) => token is null ? null
    : await tokens.ValidateTokenAsync(token, new TokenValidationParameters
    {
        IssuerSigningKey = key, ValidIssuer = issuer, ValidateIssuer = issuer is not null, ValidateAudience = false,
    }) is { IsValid: true } result ? result.Claims["sub"] as string : null;

Task<string?> Caller(HttpRequest request) =>
    SubjectOf(request.Headers.Authorization.ToString() is var header && header.StartsWith("Bearer ") ? header[7..] : null);

// A group's capabilities, then every catalog permission that one of them grants.
HashSet<string> Capabilities(string system, User user)
{
    var held = user.Groups.SelectMany(group => data.Groups.GetValueOrDefault(group) ?? [])
        .Where(capability => capability.StartsWith(system + ".")).ToHashSet();
    var granted = catalogs.GetValueOrDefault(system)?.Permissions?.Where(p => p.GrantedBy?.Any(held.Contains) == true).Select(p => p.Key).ToArray();
    held.UnionWith(granted ?? []);
    return held;
}

IResult Error(int status, string error) => Results.Json(new Dictionary<string, string> { ["error"] = error }, statusCode: status);

// Only issuer, jwks_uri and token_endpoint are published here, while an OpenID Connect discovery
// document also requires authorization_endpoint, response_types_supported, subject_types_supported
// and id_token_signing_alg_values_supported.
app.MapGet("/realms/{realm}/.well-known/openid-configuration", (HttpRequest request, string realm) => Results.Json(new Dictionary<string, string>
{
    ["issuer"] = Issuer(request, realm),
    ["jwks_uri"] = Issuer(request, realm) + "/protocol/openid-connect/certs",
    ["token_endpoint"] = Issuer(request, realm) + "/protocol/openid-connect/token",
}));

app.MapGet("/realms/{realm}/protocol/openid-connect/certs", () =>
{
    var jwk = JsonWebKeyConverter.ConvertFromRSASecurityKey(key);
    return Results.Json(new { keys = new[] { new { kty = jwk.Kty, use = "sig", alg = "RS256", kid = jwk.Kid, n = jwk.N, e = jwk.E } } });
});

app.MapPost("/realms/{realm}/protocol/openid-connect/token", async (HttpRequest request, string realm) =>
{
    var form = await request.ReadFormAsync();
    string? Field(string name) => form[name].FirstOrDefault() is { Length: > 0 } value ? value : null;
    // Clients authenticate here only with form fields; OAuth 2.0 has token endpoints also accept
    // HTTP Basic client credentials, which this stub answers with invalid_client.
    if (data.Clients.FirstOrDefault(c => c.Id == Field("client_id")) is not { } client || client.Secret != Field("client_secret"))
        return Error(401, "invalid_client");

    var issuer = Issuer(request, realm);
    var grantType = Field("grant_type");
    string? subject, audience = Field("audience");
    switch (grantType)
    {
        case "password":
            subject = data.Users.FirstOrDefault(u => u.UserName == Field("username") && u.Password is { } password && password == Field("password"))?.Subject;
            break;
        case "client_credentials":
            subject = "service-account-" + client.Id;
            break;
        case ExchangeGrant:
            // Token exchange requires subject_token_type, but this stub never reads it and takes
            // any unexpired token it signed itself, whatever its type or audience.
            subject = await SubjectOf(Field("subject_token"), issuer);
            break;
        case "refresh_token":
            // A refresh token is spent once, by the client it was issued to, and keeps its audience.
            subject = refreshTokens.TryRemove(Field("refresh_token") ?? "", out var held) && held.Client == client.Id ? held.Subject : null;
            audience ??= subject is null ? null : held.Audience;
            break;
        default:
            return Error(400, "unsupported_grant_type");
    }
    if (subject is null) return Error(400, "invalid_grant");

    audience ??= client.Id;
    var body = new Dictionary<string, object>
    {
        ["access_token"] = tokens.CreateToken(new SecurityTokenDescriptor
        {
            Issuer = issuer,
            Audience = audience,
            Expires = DateTime.UtcNow.AddMinutes(5),
            Claims = new Dictionary<string, object>
            {
                ["sub"] = subject,
                ["azp"] = client.Id,
                ["groups"] = data.Users.FirstOrDefault(u => u.Subject == subject)?.Groups ?? [],
            },
            SigningCredentials = new SigningCredentials(key, SecurityAlgorithms.RsaSha256),
        }),
        ["token_type"] = "Bearer",
        ["expires_in"] = 300,
    };
    if (grantType == "refresh_token" || Field("requested_token_type") == RefreshTokenType)
    {
        var refresh = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        refreshTokens[refresh] = (client.Id, subject, audience);
        body["refresh_token"] = refresh;
    }
    return Results.Json(body);
});

app.MapGet("/api/systems/{system}/access", async (HttpRequest request, string system) =>
{
    if (await Caller(request) is not { } subject) return Results.Unauthorized();
    if (data.Users.FirstOrDefault(u => u.Subject == subject) is not { } user) return Results.StatusCode(403);
    var held = Capabilities(system, user);
    var menu = catalogs.GetValueOrDefault(system)?.Menu?.Where(item => item.PageKey is null || held.Contains(item.PageKey))
        .Select(item => new MenuEntry(item.Id, item.ParentId, item.PageKey, item.Label, item.LabelAr, item.Icon, item.Order)).ToArray();
    return Results.Json(new AccessGrant(subject, [.. held.Order(StringComparer.Ordinal)], menu ?? [], LocalUserId: user.LocalUserId));
});

app.MapGet("/api/systems/{system}/holders", async (HttpRequest request, string system, string capability) =>
{
    if (await Caller(request) is not { } subject) return Results.Unauthorized();
    if (!subject.StartsWith("service-account-")) return Results.StatusCode(403);
    var holders = data.Users.Where(u => Capabilities(system, u).Contains(capability))
        .Select(u => new CapabilityHolder(u.Subject, u.LocalUserId, u.DisplayName)).ToArray();
    // Groups that grant the capability but that no user belongs to.
    var unresolved = data.Groups.Where(g => g.Value.Contains(capability) && !data.Users.Any(u => u.Groups.Contains(g.Key))).Select(g => g.Key).ToArray();
    return Results.Json(new CapabilityHolders(holders, unresolved));
});

app.MapPut("/internal/catalogs/{system}", async (HttpRequest request, string system, CatalogDocument catalog) =>
{
    if (await Caller(request) is not { } subject) return Results.Unauthorized();
    if (!subject.StartsWith("service-account-")) return Results.StatusCode(403);
    catalogs.TryGetValue(system, out var before);
    var keys = catalog.Permissions?.Select(p => p.Key).ToHashSet() ?? [];
    var old = before?.Permissions?.Select(p => p.Key).ToHashSet() ?? [];
    var retired = old.Except(keys).Order(StringComparer.Ordinal).ToArray();
    var granted = data.Groups.Values.SelectMany(capabilities => capabilities).ToHashSet();
    catalogs[system] = catalog;
    return Results.Json(new
    {
        permissions = keys.Count,
        retired,
        retiredWithGrants = retired.Where(granted.Contains).ToArray(),
        menuSeeded = before?.Menu is not { Length: > 0 } && catalog.Menu is { Length: > 0 },
        changed = !keys.SetEquals(old),
    });
});

app.Run();

record Client(string Id, string Secret);
record User(string UserName, string? Password, string Subject, Guid LocalUserId, string DisplayName, string[] Groups);
record Data(Client[] Clients, User[] Users, Dictionary<string, string[]> Groups);
