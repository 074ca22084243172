namespace Cyrodor.UserManagement.Contracts;

/// <summary>Marks the enum whose members name the host's pages.</summary>
[AttributeUsage(AttributeTargets.Enum)]
public sealed class PermissionPagesAttribute : Attribute;
