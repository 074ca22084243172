using System.Security.Claims;

namespace Cyrodor.UserManagement.AspNetCore;

/// <summary>
/// The calling client of the current request. Machine-to-machine routes and identity maintenance both read the
/// same claim, so neither transport decides for the other.
/// </summary>
public static class UserManagementCaller
{
    /// <summary>
    /// The calling client — the <c>azp</c> (authorized party) claim — or <c>null</c> when the principal has no
    /// client claim, which is the web-session shape.
    /// </summary>
    /// <remarks>
    /// The audience is deliberately not consulted: it names the target rather than the caller.
    /// </remarks>
    public static string? ClientOf(ClaimsPrincipal? user) => user?.FindFirst("azp")?.Value;
}
