/*
 * Authorization requirement holding the client names given to RequiresCallerAttribute.
 */
namespace Cyrodor.UserManagement.AspNetCore;

public sealed record CallerRequirement(string[] Clients) : Microsoft.AspNetCore.Authorization.IAuthorizationRequirement;
