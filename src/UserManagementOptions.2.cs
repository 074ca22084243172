using System.ComponentModel.DataAnnotations;

namespace Cyrodor.UserManagement.AspNetCore;

/// <summary>
/// Negative CacheSeconds or StaleSeconds count as zero. A grant is never reused past its
/// ValidUntil, whatever these values are.
/// </summary>
public sealed class UserManagementOptions
{
    /// <summary>The external system key registered in User Management.</summary>
    [Required]
    public string? System { get; set; }

    /// <summary>OIDC issuer, e.g. https://id.example.com/realms/company.</summary>
    [Required]
    public string? Authority { get; set; }

    /// <summary>Trusted User Management access API base URL.</summary>
    [Required]
    public string? ServiceUrl { get; set; }

    /// <summary>How long a grant is reused before asking User Management again.</summary>
    public int CacheSeconds { get; set; } = 60;

    /// <summary>Extra time a grant may be reused when User Management is down. Zero disables it.</summary>
    public int StaleSeconds { get; set; } = 900;

    public PublisherOptions Publisher { get; set; } = new();
}
