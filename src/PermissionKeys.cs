/*
 * Builds every permission key as dot-joined text from a system name and its parts; for example
 * Page("crm", Pages.Orders, Actions.Approve) gives "crm.page.Orders.Approve".
 */
namespace Cyrodor.UserManagement.AspNetCore;

/// <summary>The one spelling of every permission key; pages and actions are enum constants or strings.</summary>
public static class PermissionKeys
{
    public static string Entry(string system) => $"{system}.entry";

    public static string Open(string system, string page) => $"{system}.page.{page}.open";

    public static string Page(string system, object page, object action) => $"{system}.page.{Name(page)}.{Name(action)}";

    public static string Api(string system, string controller, string action) => $"{system}.api.{controller}.{action}";

    /// <summary>
    /// Enum constants give their declared names; any other type, and null, which matches neither
    /// pattern, throws ArgumentException.
    /// </summary>
    public static string Name(object value) => value switch
    {
        Enum constant => constant.ToString(),
        string text => text,
        _ => throw new ArgumentException("Name pages and actions with enum constants or strings.", nameof(value)),
    };
}
