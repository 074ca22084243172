/*
 * Attribute whose ASP.NET Core authorization requirement is a CapabilityRequirement carrying the
 * listed capabilities and the AnyOf flag.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Authorization;

namespace Cyrodor.UserManagement.AspNetCore;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
public sealed class RequiresCapabilityAttribute(params string[] capabilities)
    : Attribute, IAuthorizationRequirementData
{
    public string[] Capabilities { get; } = capabilities;
    /// <summary>
    /// False unless the attribute sets AnyOf = true.
    /// </summary>
    public bool AnyOf { get; init; }

    public IEnumerable<IAuthorizationRequirement> GetRequirements()
    {
        yield return new CapabilityRequirement(Capabilities, AnyOf);
    }
}
