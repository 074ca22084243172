using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Options;

namespace Cyrodor.UserManagement.AspNetCore;

/// <summary>
/// Names the capabilities an endpoint requires — all of them, or any one of them when <see cref="AnyOf"/> is set.
/// An empty list is never satisfied.
/// </summary>
public sealed record CapabilityRequirement(string[] Capabilities, bool AnyOf) : IAuthorizationRequirement;

/// <summary>
/// Signals that a granted caller is present. The system entry capability itself is checked when the grant is
/// acquired, so every request carrying a grant satisfies this requirement.
/// </summary>
/// <remarks>
/// Singleton by construction — an instance carries no per-request state.
/// </remarks>
public sealed class SystemEntryRequirement : IAuthorizationRequirement;

/// <summary>
/// Names the convention capability — <c>{module}.api.{controller}.{action}</c> — from the endpoint's own metadata,
/// so a controller declares neither the requirement nor the string and cannot drift from it.
/// </summary>
/// <remarks>
/// Singleton for the reason <see cref="SystemEntryRequirement"/> is: no per-request state.
/// </remarks>
public sealed class ConventionCapabilityRequirement : IAuthorizationRequirement;

/// <summary>
/// The one derivation of the convention capability, shared by the authorisation handler and by code that names
/// the capability ahead of any grant existing.
/// </summary>
public static class CapabilityConvention
{
    /// <summary>
    /// The convention capability for the endpoint whose chain placed this metadata, or <c>null</c> when nothing in
    /// the metadata names one.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <b>Controller endpoints</b>: the convention <c>{module}.api.{controller}.{action}</c> is derived from the
    /// <see cref="ControllerActionDescriptor"/> metadata's <c>ControllerName</c> / <c>ActionName</c>, and takes
    /// precedence over everything else.
    /// </para>
    /// <para>
    /// <b>Minimal API endpoints</b>: derived from the endpoint name, as <c>{module}.api.{name}</c>. Returns
    /// <c>null</c> when the name is absent or empty.
    /// </para>
    /// </remarks>
    public static string? For(Endpoint? endpoint, string system)
    {
        // Controller metadata wins, so an action that also carries an endpoint name still gets the
        // controller/action form.
        if (endpoint?.Metadata.GetMetadata<ControllerActionDescriptor>() is { } action)
        {
            return PermissionKeys.Api(system, action.ControllerName, action.ActionName);
        }

        // The pattern requires a non-empty name, so an absent or empty one falls through to null.
        // With system "crm" and endpoint name "orders.list" this yields "crm.api.orders.list".
        if (endpoint?.Metadata.GetMetadata<IEndpointNameMetadata>() is { EndpointName: { Length: > 0 } name })
        {
            return $"{system}.api.{name}";
        }

        // A null here leaves the convention requirement unsatisfied unless the endpoint declares
        // its own authorisation.
        return null;
    }

    /// <summary>
    /// Whether the metadata declares an <i>authorisation</i> of its own — the capability, page-action or
    /// system-entry requirements alike. Once any such marker is present the convention does not take over.
    /// </summary>
    public static bool Declares(IEnumerable<object> metadata) =>
        metadata.OfType<IAuthorizationRequirementData>().Any(data => data.GetRequirements().Any(r =>
            r is CapabilityRequirement or PageActionRequirement or SystemEntryRequirement));
}

/// <summary>
/// The one evaluation rule across transports and hosts. It evaluates the pending requirements against the grant
/// that <see cref="UserManagementAccessMiddleware"/> attached to the request; without a grant every requirement
/// stays pending.
/// </summary>
internal sealed class CapabilityHandler(IOptions<UserManagementOptions> options) : IAuthorizationHandler
{
    /// <summary>
    /// Runs for every authorization check. Unknown requirement types evaluate false here and are
    /// left to other handlers.
    /// </summary>
    public Task HandleAsync(AuthorizationHandlerContext context)
    {
        // Without an HttpContext resource or an attached grant, this handler succeeds nothing, so
        // the request is denied unless another handler succeeds the requirements.
        if (context.Resource is HttpContext http && http.Features.Get<IAccessGrantFeature>()?.Grant is { } grant)
        {
            // Snapshot the pending set, because Succeed removes requirements from it and would
            // break live enumeration.
            foreach (var requirement in context.PendingRequirements.ToList())
            {
                // An empty Capabilities array matches no arm but the last, so it is false. Without
                // the length guard, All would be vacuously true.
                var satisfied = requirement switch
                {
                    // AnyOf is a per-marker opt-in: any one capability suffices instead of all of them.
                    CapabilityRequirement { Capabilities.Length: > 0 } required =>
                        required.AnyOf ? required.Capabilities.Any(grant.Has) : required.Capabilities.All(grant.Has),

                    // The page-action requirement decides for itself against the grant.
                    PageActionRequirement required => required.IsSatisfied(options.Value.System, grant.Has),

                    // A granted caller is present; entry was checked when the grant was acquired.
                    SystemEntryRequirement => true,

                    // The configured caller list against the token's calling client (UserManagementCaller).
                    CallerRequirement required =>
                        UserManagementCaller.ClientOf(context.User) is { } client
                        && required.Clients.Contains(client, StringComparer.Ordinal),

                    // The convention capability: an endpoint that declares its own authorisation leaves the decision
                    // to those markers; otherwise the derived capability must be granted.
                    ConventionCapabilityRequirement =>
                        http.GetEndpoint() is { } ep
                        && (CapabilityConvention.Declares(ep.Metadata)
                            || CapabilityConvention.For(ep, options.Value.System) is { } conventionCap
                            && grant.Has(conventionCap)),

                    _ => false,
                };

                // Only success is recorded and Fail is never called, so a requirement left pending
                // here can still be met by another handler.
                if (satisfied)
                {
                    context.Succeed(requirement);
                }
            }
        }

        return Task.CompletedTask;
    }
}
