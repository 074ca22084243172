/*
 * Attribute that adds a SystemEntryRequirement, which carries no data, to the endpoint's
 * authorization.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Authorization;

namespace Cyrodor.UserManagement.AspNetCore;

/// <summary>
/// Unlike the other attributes, it allows only one per target.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public sealed class RequiresSystemEntryAttribute : Attribute, IAuthorizationRequirementData
{
    public IEnumerable<IAuthorizationRequirement> GetRequirements()
    {
        yield return new SystemEntryRequirement();
    }
}
