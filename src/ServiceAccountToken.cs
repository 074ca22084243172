/*
 * Obtains a bearer access token for the configured publisher client by posting client-credentials
 * form data to the authority's OpenID Connect token endpoint, then reads access_token from the
 * JSON reply.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace Cyrodor.UserManagement.AspNetCore;

/// <summary>The service-account login through the client-credentials flow.</summary>
internal static class ServiceAccountToken
{
    public static async Task<string> RequestAsync(IHttpClientFactory clients, UserManagementOptions settings,
        CancellationToken cancellation)
    {
        // Trailing slashes on Authority are trimmed so the path joins with one slash; ClientId and
        // ClientSecret are read with the null-forgiving operator, so they must already be set.
        using var response = await clients.CreateClient(CatalogPublisher.TokenClientName).PostAsync(
            $"{settings.Authority.TrimEnd('/')}/protocol/openid-connect/token",
            new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "client_credentials",
                ["client_id"] = settings.Publisher.ClientId!,
                ["client_secret"] = settings.Publisher.ClientSecret!
            }), cancellation);
        response.EnsureSuccessStatusCode();
        var token = (await response.Content.ReadFromJsonAsync<TokenResponse>(cancellation))?.access_token;
        // A missing body or a null access_token becomes an HttpRequestException, the same type a
        // non-success status throws.
        return token ?? throw new HttpRequestException("The token response had no access token.");
    }

    sealed record TokenResponse(string access_token);
}
