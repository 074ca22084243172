using System.ComponentModel.DataAnnotations;

namespace Cyrodor.UserManagement.AspNetCore;

/// <summary>
/// Negative CacheSeconds or StaleSeconds count as zero. A grant is never reused past its
/// ValidUntil, whatever these values are.
/// </summary>
public sealed class UserManagementOptions
{
    public string? Name { get; set; }

    /// <summary>
    /// a Name that is null, empty or whitespace falls back to System; a set Name is trimmed
    /// </summary>
    internal string DisplayName => !string.IsNullOrWhiteSpace(Name) ? Name.Trim() : System;

    /// <summary>The external system key registered in User Management.</summary>
    [Required]
    public string System { get; set; } = "";

    /// <summary>OIDC issuer, e.g. https://id.example.com/realms/company.</summary>
    [Required]
    public string Authority { get; set; } = "";

    /// <summary>Trusted User Management access API base URL.</summary>
    [Required]
    public string ServiceUrl { get; set; } = "";

    /// <summary>How long a grant is reused before asking User Management again.</summary>
    public int CacheSeconds { get; set; } = 60;

    /// <summary>Extra time a grant may be reused when User Management is down. Zero disables it.</summary>
    public int StaleSeconds { get; set; } = 900;

    public PublisherOptions Publisher { get; set; } = new();

    public TokenExchangeOptions TokenExchange { get; set; } = new();

    public sealed class TokenExchangeOptions
    {
        public string? ClientId { get; set; }
        public string? ClientSecret { get; set; }
        public string? TokenEndpoint { get; set; }

        /// <summary>
        /// on only when both ClientId and ClientSecret are non-blank; TokenEndpoint is not checked
        /// </summary>
        public bool Enabled =>
            !string.IsNullOrWhiteSpace(ClientId) && !string.IsNullOrWhiteSpace(ClientSecret);
    }

    public sealed class PublisherOptions
    {
        public string? ClientId { get; set; }
        public string? ClientSecret { get; set; }
        public string? CatalogPath { get; set; }

        /// <summary>
        /// same rule as token exchange; CatalogPath does not affect Enabled
        /// </summary>
        public bool Enabled =>
            !string.IsNullOrWhiteSpace(ClientId) && !string.IsNullOrWhiteSpace(ClientSecret);
    }
}
