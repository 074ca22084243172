using System.Net.Http.Headers;
using System.Net.Http.Json;
using Microsoft.Extensions.Options;

namespace Cyrodor.UserManagement.AspNetCore;

/// <summary>A local user who holds a capability.</summary>
public sealed record CapabilityHolder(string Subject, Guid LocalUserId, string DisplayName);

/// <summary>The answer to a holders query.</summary>
public sealed record CapabilityHolders(
    IReadOnlyList<CapabilityHolder> Holders,
    IReadOnlyList<string> UnresolvedGroups);

/// <summary>
/// Asks which local users hold a capability so a workflow can notify them. Requires the
/// publisher client credentials.
/// </summary>
public sealed class UserManagementDirectory(
    IHttpClientFactory clients, IOptions<UserManagementOptions> options)
{
    /// <summary>
    /// Sends the service account's token rather than a user's, and requests a new one on every
    /// call.
    /// </summary>
    public async Task<CapabilityHolders> HoldersAsync(string capability,
        CancellationToken cancellation = default)
    {
        var settings = options.Value;
        // Fails before any network call when no publisher credentials are configured.
        if (!settings.Publisher.Enabled)
            throw new InvalidOperationException("Configure Publisher:ClientId and ClientSecret to look up capability holders.");

        // The capability is escaped so characters such as & or = stay inside the single query
        // value.
        var path = $"api/systems/{Uri.EscapeDataString(settings.System)}/holders?" +
            $"capability={Uri.EscapeDataString(capability)}";
        using var request = new HttpRequestMessage(HttpMethod.Get, path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer",
            await ServiceAccountToken.RequestAsync(clients, settings, cancellation));
        using var response = await clients.CreateClient(UserManagementAccessClient.HttpClientName).SendAsync(request, cancellation);
        response.EnsureSuccessStatusCode();
        // A null JSON body becomes an exception rather than an empty result.
        return await response.Content.ReadFromJsonAsync<CapabilityHolders>(cancellation)
            ?? throw new HttpRequestException("User Management returned no holders.");
    }

    /// <summary>Who holds the permission for a page action.</summary>
    public Task<CapabilityHolders> PageActionHoldersAsync<TPage, TAction>(TPage page, TAction action,
        CancellationToken cancellation = default)
        where TPage : struct, Enum where TAction : struct, Enum =>
        HoldersAsync(PermissionKeys.Page(options.Value.System, page, action), cancellation);
}
