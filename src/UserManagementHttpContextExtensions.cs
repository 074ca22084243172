using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace Cyrodor.UserManagement.AspNetCore;

/// <summary>
/// Helpers for reading the authenticated identity from an HttpContext.
/// </summary>
public static class UserManagementHttpContextExtensions
{
    /// <summary>
    /// The outcome of resolving this request's refreshable grant, when one was
    /// resolved. <c>null</c> before resolution or where the stack has no grant
    /// resolver registered.
    /// </summary>
    public static AccessGrant? GetAccessGrant(this HttpContext context) =>
        context.Features.Get<IAccessGrantFeature>()?.Grant;

    /// <summary>
    /// Does this request carry the page and action under the configured system? Never
    /// true once resolution has failed or never ran.
    /// </summary>
    public static bool HasPageAction(this HttpContext context, object page, object action)
    {
        // This is null when no grant feature is set or resolution never produced a grant. That
        // case answers false and does not throw.
        var grant = context.GetAccessGrant();
        // The key takes its system from the registered options, so the same constants checked
        // under another system give another key.
        return grant is not null &&
            grant.Has(PageAction.Of(page, action).Key(context.UserManagementSystem()));
    }

    /// <summary>
    /// The system those permission grants are resolved under.
    /// </summary>
    internal static string UserManagementSystem(this HttpContext context) =>
        context.RequestServices.GetRequiredService<IOptions<UserManagementOptions>>().Value.System;
}
