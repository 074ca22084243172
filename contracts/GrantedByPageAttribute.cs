namespace Cyrodor.UserManagement.Contracts;

/// <summary>
/// The page action that grants an endpoint's API permission; page and action are enum constants or strings.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public sealed class GrantedByPageAttribute(object page, object action) : Attribute
{
    public object Page { get; } = page;
    public object Action { get; } = action;
}
