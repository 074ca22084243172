/*
 * The four ways an access decision for a request can end.
 */
namespace Cyrodor.UserManagement.AspNetCore;

public enum AccessOutcome
{
    Granted,
    Unauthenticated,
    Denied,
    Unavailable,
}
