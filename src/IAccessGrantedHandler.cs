using Microsoft.AspNetCore.Http;

namespace Cyrodor.UserManagement.AspNetCore;

/// <summary>
/// Registered by the host; runs once a grant is attached to the request. Answering false ends the request.
/// </summary>
public interface IAccessGrantedHandler
{
    Task<bool> OnGrantedAsync(HttpContext context, AccessGrant grant);
}
