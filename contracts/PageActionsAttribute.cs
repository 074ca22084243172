namespace Cyrodor.UserManagement.Contracts;

/// <summary>The actions a page offers beside its view, on a member of the [PermissionPages] enum.</summary>
[AttributeUsage(AttributeTargets.Field)]
public sealed class PageActionsAttribute(params string[] actions) : Attribute
{
    public string[] Actions { get; } = actions;
}
