/*
 * Result of an access check: an outcome with an optional grant; the static fields share one
 * instance for each outcome that carries no grant.
 */
namespace Cyrodor.UserManagement.AspNetCore;

public sealed record AccessDecision(AccessOutcome Outcome, AccessGrant? Grant = null)
{
    public static readonly AccessDecision Unauthenticated = new(AccessOutcome.Unauthenticated);
    public static readonly AccessDecision Denied = new(AccessOutcome.Denied);
    public static readonly AccessDecision Unavailable = new(AccessOutcome.Unavailable);
}
