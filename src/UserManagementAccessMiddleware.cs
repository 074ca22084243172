using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace Cyrodor.UserManagement.AspNetCore;

/// <summary>
/// The one access-acquisition step for the whole pipeline — each host registers it ahead of
/// <c>UseAuthorization()</c>. Acquisition makes exactly one User Management call, carrying the presented token; on
/// success the grant is attached for the whole pipeline, otherwise the request is challenged or answered with
/// 403 or 503, and <c>CapabilityHandler</c> denies every capability for a request without a grant.
/// </summary>
public sealed class UserManagementAccessMiddleware(RequestDelegate next)
{
    public async Task InvokeAsync(HttpContext context, UserManagementAccessClient client, IOptions<UserManagementOptions> options)
    {
        var endpoint = context.GetEndpoint();

        // Endpoints without a match, anonymous endpoints and unauthenticated requests pass without acquisition.
        if (endpoint is null || endpoint.Metadata.GetMetadata<IAllowAnonymous>() is not null || context.User.Identity?.IsAuthenticated != true)
        {
            await next(context);
            return;
        }

        // Absent token or absent subject → challenge: the grant is acquired for the token and checked against the
        // subject, so a request without either cannot take part.
        var subject = context.User.FindFirst("sub")?.Value;
        // Read from the tokens the authentication scheme saved. A scheme that saves none leaves
        // this empty, and the request is challenged.
        var token = await context.GetTokenAsync("access_token");
        if (string.IsNullOrEmpty(subject) || string.IsNullOrEmpty(token))
        {
            await context.ChallengeAsync();
            return;
        }

        // The single User Management call for the request. Each non-granted outcome ends the
        // pipeline here without calling next.
        var decision = await client.GetAsync(context.User, token, context.RequestAborted);
        AccessGrant grant;
        switch (decision.Outcome)
        {
            case AccessOutcome.Unauthenticated:
                await context.ChallengeAsync();
                return;
            case AccessOutcome.Denied:
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                return;
            case AccessOutcome.Unavailable:
                context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
                return;
            // Any other outcome counts as granted, so the decision must then carry a grant.
            default:
                grant = decision.Grant!;

                break;
        }

        // The grant must belong to the presented subject and carry the system's entry capability.
        if (grant.Subject != subject || !grant.Has(PermissionKeys.Entry(options.Value.System)))
        {
            // The user is authenticated but the grant does not fit, so this is 403 rather than a
            // challenge.
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            return;
        }

        context.Features.Set<IAccessGrantFeature>(new AccessGrantFeature(grant));
        foreach (var handler in context.RequestServices.GetServices<IAccessGrantedHandler>())
        {
            // False ends the request, and later handlers and next are skipped.
            if (!await handler.OnGrantedAsync(context, grant))
            {
                return;
            }
        }

        await next(context);
    }
}
