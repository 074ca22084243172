/*
 * Resolves a signed-in user's access grant for the configured system from the User Management
 * service, caching it per subject and group membership. GetAsync first returns a cached entry
 * while it is fresh; otherwise concurrent callers with the same key share one in-flight fetch
 * through the pending map. A fetch that fails with an HTTP error or a timeout yields Unavailable,
 * and then an entry still inside the fresh-plus-stale window is reused. A cached entry is never
 * used once its grant's ValidUntil has passed.
 */
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Cyrodor.UserManagement.AspNetCore;

public sealed class UserManagementAccessClient(IHttpClientFactory clients, IMemoryCache cache,
    IOptions<UserManagementOptions> options, TimeProvider time, ILogger<UserManagementAccessClient> logger)
{
    public const string HttpClientName = "Cyrodor.UserManagement";
    /// <summary>
    /// Claim types whose values take part in the cache key, so a change of groups gives a new key
    /// and a new fetch.
    /// </summary>
    static readonly string[] DecisionClaims = ["groups", "directory_group_paths"];
    /// <summary>
    /// Lazy makes sure only one fetch task starts per key, even when GetOrAdd runs its factory more
    /// than once under contention.
    /// </summary>
    readonly ConcurrentDictionary<string, Lazy<Task<AccessDecision>>> pending = new(StringComparer.Ordinal);

    /// <summary>
    /// Negative configured seconds are clamped to zero, which leaves the window empty.
    /// </summary>
    TimeSpan Fresh => TimeSpan.FromSeconds(Math.Max(0, options.Value.CacheSeconds));
    TimeSpan Stale => TimeSpan.FromSeconds(Math.Max(0, options.Value.StaleSeconds));

    public async Task<AccessDecision> GetAsync(ClaimsPrincipal user, string token, CancellationToken cancellation)
    {
        var key = CacheKey(user);
        if (cache.TryGetValue(key, out Entry? cached) && Usable(cached!, Fresh))
            return new AccessDecision(AccessOutcome.Granted, cached!.Grant);

        // WaitAsync lets this caller stop waiting on cancellation without cancelling the shared
        // fetch for the others.
        var decision = await pending.GetOrAdd(key, _ => new(() => FetchSharedAsync(key, token))).Value.WaitAsync(cancellation);
        if (decision.Outcome != AccessOutcome.Unavailable)
            return decision;

        // Stale reuse happens only for Unavailable; a Denied answer is returned as it is, even if
        // a grant is still cached.
        if (cache.TryGetValue(key, out cached) && Usable(cached!, Fresh + Stale))
        {
            logger.LogWarning("User Management was unavailable; reusing an access decision from {Age}.", time.GetUtcNow() - cached!.FetchedAt);
            return new AccessDecision(AccessOutcome.Granted, cached.Grant);
        }
        return decision;
    }

    /// <summary>
    /// Example: with CacheSeconds 60, an entry fetched 70 seconds ago fails the fresh check, but
    /// with StaleSeconds 300 it still passes the 360-second window, unless ValidUntil has passed.
    /// </summary>
    bool Usable(Entry entry, TimeSpan window) =>
        time.GetUtcNow() - entry.FetchedAt < window &&
        (entry.Grant.ValidUntil is not { } valid || time.GetUtcNow() < valid);

    async Task<AccessDecision> FetchSharedAsync(string key, string token)
    {
        // Removing the key in finally, on success or failure, lets the next cache miss start a new
        // fetch instead of awaiting a finished task.
        try { return await FetchAsync(key, token); }
        finally { pending.TryRemove(key, out _); }
    }

    async Task<AccessDecision> FetchAsync(string key, string token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get,
            $"api/systems/{Uri.EscapeDataString(options.Value.System)}/access");
        request.Headers.Authorization = new("Bearer", token);
        try
        {
            using var response = await clients.CreateClient(HttpClientName).SendAsync(request);
            // 401 and 403 are a definite Denied answer rather than an outage, so they are neither
            // cached nor covered by stale reuse.
            if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
                return AccessDecision.Denied;
            response.EnsureSuccessStatusCode();
            var grant = await response.Content.ReadFromJsonAsync<AccessGrant>()
                ?? throw new HttpRequestException("User Management returned no access grant.");
            // The cache lifetime covers fresh plus stale so the entry stays available for outage
            // reuse; freshness itself is judged from FetchedAt.
            cache.Set(key, new Entry(grant, time.GetUtcNow()), Fresh + Stale);
            return new(AccessOutcome.Granted, grant);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            logger.LogWarning(ex, "User Management grant was unavailable.");
            return AccessDecision.Unavailable;
        }
    }

    string CacheKey(ClaimsPrincipal user)
    {
        // Fields are joined with newlines and values with the unit separator, values are sorted so
        // claim order does not change the key, and the text is hashed to give a fixed-length key.
        var text = new StringBuilder(options.Value.System).Append('\n').Append(user.FindFirst("sub")?.Value);
        foreach (var type in DecisionClaims)
        {
            text.Append('\n').Append(type);
            foreach (var value in user.FindAll(type).Select(c => c.Value).Order(StringComparer.Ordinal))
                text.Append('\u001F').Append(value);
        }
        return "cyrodor-access:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString())));
    }

    sealed record Entry(AccessGrant Grant, DateTimeOffset FetchedAt);
}
