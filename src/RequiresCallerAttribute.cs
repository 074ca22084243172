/*
 * Controller or action attribute that ASP.NET Core authorization turns into a CallerRequirement
 * for the listed clients.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Authorization;

namespace Cyrodor.UserManagement.AspNetCore;

/// <summary>
/// Several can stack, and each adds its own requirement.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
public sealed class RequiresCallerAttribute(params string[] clients)
    : Attribute, IAuthorizationRequirementData
{
    public string[] Clients { get; } = clients;

    public IEnumerable<IAuthorizationRequirement> GetRequirements()
    {
        yield return new CallerRequirement(Clients);
    }
}
