namespace Cyrodor.UserManagement.AspNetCore;

/// <summary>The grant UserManagementAccessMiddleware attached to the request.</summary>
public interface IAccessGrantFeature
{
    AccessGrant? Grant { get; }
}
