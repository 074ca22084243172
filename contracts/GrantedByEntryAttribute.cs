namespace Cyrodor.UserManagement.Contracts;

/// <summary>Entering the system grants the endpoint's API permission.</summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public sealed class GrantedByEntryAttribute : Attribute;
