namespace Cyrodor.UserManagement.AspNetCore;

public sealed class UserManagementOptions
{
    public string? Name { get; set; }

    /// <summary>
    /// a Name that is null, empty or whitespace falls back to System; a set Name is trimmed
    /// </summary>
    internal string DisplayName => !string.IsNullOrWhiteSpace(Name) ? Name.Trim() : System;

    public string System { get; set; } = "";

    public string Authority { get; set; } = "";

    public string ServiceUrl { get; set; } = "";

    public int CacheSeconds { get; set; } = 30;

    public int StaleSeconds { get; set; } = 120;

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
