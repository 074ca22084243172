using System;

namespace Cyrodor.UserManagement.AspNetCore;

/// <summary>
/// A page and the action carried on it: the service's own constants move through
/// together, so the system is resolved for neither.
/// </summary>
public readonly record struct PageAction(string Page, string Action)
{
    /// <summary>
    /// A page and action named with the project's own constants: an analyzer can
    /// tell whether those exist, string literals it cannot see through.
    /// </summary>
    public static PageAction Of(object page, object action) =>
        new(PermissionKeys.Name(page), PermissionKeys.Name(action));

    /// <summary>
    /// The namespaced grant key of this page and action under the given system.
    /// </summary>
    public string Key(string system) => PermissionKeys.Page(system, Page, Action);
}
