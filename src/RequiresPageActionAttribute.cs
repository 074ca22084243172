using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;

namespace Cyrodor.UserManagement.AspNetCore;

/// <summary>
/// Requires the pages granted as a page-and-action pair; carried as
/// metadata it reads the grants and rejects an unlisted GraphQL operation.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
public sealed class RequiresPageActionAttribute : Attribute, IAuthorizationRequirementData
{
    public RequiresPageActionAttribute(
        object page, object action, params object[] more)
    {
        // Page actions follow the first pair as page, action, page, action. An odd count throws
        // here, because the last Chunk(2) would hold one item and pair[1] would fail.
        if (more.Length % 2 != 0)
            throw new ArgumentException(
                "Page actions are pairs: every page needs its action.", nameof(more));
        // The constructor's pair always comes first, so an attribute never has an empty list.
        PageActions = new List<PageAction> { PageAction.Of(page, action) }
            .Concat(more.Chunk(2).Select(pair => PageAction.Of(pair[0], pair[1])))
            .ToArray();
    }

    public PageAction[] PageActions { get; }
    /// <summary>
    /// When false, any one listed pair is enough.
    /// </summary>
    public bool RequireAll { get; init; }

    /// <summary>
    /// Each attribute adds its own requirement, and ASP.NET Core needs every requirement on an
    /// endpoint to pass. Stacked attributes are therefore combined with AND, whatever each
    /// RequireAll says.
    /// </summary>
    public IEnumerable<IAuthorizationRequirement> GetRequirements()
    {
        yield return new PageActionRequirement(PageActions, RequireAll);
    }

    /// <summary>
    /// The shared test over a raw claim list: what the resolvers answer with after
    /// resolving into the reporting context rather than against the request.
    /// </summary>
    public bool Allows(string system, IEnumerable<string> granted)
    {
        // Keys are compared ordinally, so case matters, and duplicate claims collapse.
        var held = granted.ToHashSet(StringComparer.Ordinal);
        return new PageActionRequirement(PageActions, RequireAll).IsSatisfied(system, held.Contains);
    }

    /// <summary>
    /// The verifiable half of a GraphQL field: does the request carry enough pages
    /// to run this member, read from the resolved grant. Unresolved grants refuse, a
    /// field this service's grant makes no sense of must not be walked in.
    /// </summary>
    public bool Allows(HttpContext context)
    {
        var grant = context.GetAccessGrant();
        return grant is not null &&
            new PageActionRequirement(PageActions, RequireAll)
                .IsSatisfied(context.UserManagementSystem(), grant.Has);
    }
}

/// <summary>
/// Holds when the presented grants carry the pages and actions, all of them or any one.
/// </summary>
public sealed record PageActionRequirement(PageAction[] PageActions, bool RequireAll)
    : IAuthorizationRequirement
{
    public string[] Keys(string system) =>
        PageActions.Select(pair => pair.Key(system)).ToArray();

    /// <summary>
    /// An empty list is never satisfied, even under RequireAll, where All over nothing would be
    /// true.
    /// </summary>
    public bool IsSatisfied(string system, Func<string, bool> has) => PageActions.Length > 0 &&
        (RequireAll ? Keys(system).All(has) : Keys(system).Any(has));
}
