using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;

namespace Cyrodor.UserManagement.AspNetCore;

/// <summary>
/// The credential of this request, replaced by one the downstream service
/// accepts. The refresh token is <c>null</c> when the broker withheld one.
/// </summary>
public sealed record ExchangedTokens(
    string AccessToken,
    DateTimeOffset ExpiresAt,
    string? RefreshToken,
    DateTimeOffset? RefreshExpiresAt);

/// <summary>
/// Unavailable: the broker could not be reached or answered without a token; Rejected: it refused.
/// </summary>
public enum TokenExchangeFailure
{
    Unavailable,
    Rejected,
}

/// <summary>
/// Why an exchange did not yield tokens.
/// </summary>
public sealed class TokenExchangeException : Exception
{
    public TokenExchangeException(
        TokenExchangeFailure failure, string message, Exception? inner = null) : base(message, inner) =>
        Failure = failure;

    public TokenExchangeFailure Failure { get; }
}

/// <summary>
/// Token exchange (RFC 8693): the client presents the caller's token and the
/// broker narrows it to one downstream audience. The calling service's own
/// client, which reaches the broker, must be allowed to exchange.
/// </summary>
public sealed class UserManagementTokenExchange(
    IHttpClientFactory clients, IOptions<UserManagementOptions> options, TimeProvider time)
{
    /// <summary>
    /// The HTTP client must be registered under this exact name for its configuration to apply
    /// here.
    /// </summary>
    public const string HttpClientName = "Cyrodor.UserManagement.TokenExchange";
    private const string ExchangeGrant = "urn:ietf:params:oauth:grant-type:token-exchange";
    private const string AccessTokenType = "urn:ietf:params:oauth:token-type:access_token";
    private const string RefreshTokenType = "urn:ietf:params:oauth:token-type:refresh_token";

    /// <summary>
    /// Exchange the presented token for one the downstream service accepts. Set
    /// <paramref name="renewable"/> when the downstream will itself refresh: the
    /// result then carries its refresh token, which this service holds for the
    /// life of the chain and renews inside its own grant.
    /// </summary>
    public Task<ExchangedTokens> ExchangeAsync(
        string subjectToken, string audience, bool renewable,
        CancellationToken cancellation = default)
    {
        // Both checks run before Client(), so blank input raises ArgumentException even when
        // exchange is disabled.
        ArgumentException.ThrowIfNullOrWhiteSpace(subjectToken);
        ArgumentException.ThrowIfNullOrWhiteSpace(audience);
        // The form throws InvalidOperationException when exchange is not enabled. The client
        // credentials travel in the form body.
        var form = Client();
        form["grant_type"] = ExchangeGrant;
        form["subject_token"] = subjectToken;
        form["subject_token_type"] = AccessTokenType;
        form["audience"] = audience;
        // SendAsync then requires a refresh token in the answer.
        if (renewable) form["requested_token_type"] = RefreshTokenType;
        return SendAsync(form, renewable, cancellation);
    }

    /// <summary>
    /// Trade the downstream refresh token for a fresh access token: renewal needs
    /// no subject, the grant is its own proof.
    /// </summary>
    public Task<ExchangedTokens> RefreshAsync(
        string refreshToken, CancellationToken cancellation = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(refreshToken);
        var form = Client();
        // Renewal sends no audience. Passing renewable true makes an answer without a fresh
        // refresh token fail as Rejected.
        form["grant_type"] = "refresh_token";
        form["refresh_token"] = refreshToken;
        return SendAsync(form, renewable: true, cancellation);
    }

    private Dictionary<string, string> Client()
    {
        var exchange = options.Value.TokenExchange;
        if (!exchange.Enabled)
            throw new InvalidOperationException(
                "Configure TokenExchange:ClientId and TokenExchange:ClientSecret for this service's client.");
        return new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["client_id"] = exchange.ClientId,
            ["client_secret"] = exchange.ClientSecret,
        };
    }

    private async Task<ExchangedTokens> SendAsync(
        Dictionary<string, string> form, bool renewable, CancellationToken cancellation)
    {
        // A configured TokenEndpoint wins. Otherwise the Authority's trailing slashes are trimmed,
        // so "/realms/app/" becomes "/realms/app/protocol/openid-connect/token".
        var endpoint = options.Value.TokenExchange.TokenEndpoint
            ?? options.Value.Authority.TrimEnd('/') + "/protocol/openid-connect/token";
        HttpResponseMessage response;
        try
        {
            // A TaskCanceledException that the caller did not ask for is a timeout and maps to
            // Unavailable. The caller's own cancellation propagates unchanged.
            response = await clients.CreateClient(HttpClientName)
                .PostAsync(endpoint, new FormUrlEncodedContent(form), cancellation);
        }
        catch (Exception exception) when (exception is HttpRequestException
            || exception is TaskCanceledException && !cancellation.IsCancellationRequested)
        {
            throw new TokenExchangeException(
                TokenExchangeFailure.Unavailable, "The sign-in broker could not be reached.", exception);
        }
        using (response)
        {
            TokenResponse? body = null;
            try
            {
                // The body is read even on a failure status so the broker's error code can be
                // quoted. Malformed JSON on a success status propagates as JsonException.
                body = await response.Content.ReadFromJsonAsync<TokenResponse>(cancellation);
            }
            catch (JsonException) when (!response.IsSuccessStatusCode)
            {
                // Not JSON at all (an upstream error page): the status says it plainly.
            }
            // 400, 401 and 403 mean the broker refused. The message names its error code, or the
            // status name when there is none.
            if (response.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                throw new TokenExchangeException(
                    TokenExchangeFailure.Rejected,
                    $"The sign-in broker refused the exchange: {body?.Error ?? response.StatusCode.ToString()}.");
            // Any other failure status, or a success without an access token, counts as
            // Unavailable. Past this line body is not null.
            if (!response.IsSuccessStatusCode || string.IsNullOrEmpty(body?.AccessToken))
                throw new TokenExchangeException(
                    TokenExchangeFailure.Unavailable,
                    $"The sign-in broker answered {(int)response.StatusCode} without a token.");
            if (renewable && string.IsNullOrEmpty(body.RefreshToken))
                throw new TokenExchangeException(
                    TokenExchangeFailure.Rejected,
                    "The sign-in broker issued no renewal token; allow refresh tokens in standard token exchange for this client.");
            // Expiries count from receipt on the injected clock, so expires_in 300 gives now plus
            // five minutes. A missing expires_in gives now.
            var now = time.GetUtcNow();
            return new ExchangedTokens(
                body.AccessToken,
                now.AddSeconds(body.ExpiresIn),
                string.IsNullOrEmpty(body.RefreshToken) ? null : body.RefreshToken,
                !string.IsNullOrEmpty(body.RefreshToken) && body.RefreshExpiresIn > 0
                    ? now.AddSeconds(body.RefreshExpiresIn)
                    : null);
        }
    }

    /// <summary>
    /// Absent numeric fields read as 0, which leaves RefreshExpiresAt null.
    /// </summary>
    private sealed record TokenResponse(
        [property: JsonPropertyName("access_token")] string? AccessToken,
        [property: JsonPropertyName("expires_in")] int ExpiresIn,
        [property: JsonPropertyName("refresh_token")] string? RefreshToken,
        [property: JsonPropertyName("refresh_expires_in")] int RefreshExpiresIn,
        [property: JsonPropertyName("error")] string? Error,
        [property: JsonPropertyName("error_description")] string? ErrorDescription);
}
