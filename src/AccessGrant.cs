namespace Cyrodor.UserManagement.AspNetCore;

public sealed record AccessGrant(
    string Subject,
    string[] Capabilities,
    MenuEntry[]? Menu = null,
    DateTimeOffset? ValidUntil = null,
    Guid? LocalUserId = null,
    int[]? RoleIds = null)
{
    private HashSet<string>? set;

    // A with-expression copies the cached set, so new capabilities drop it.
    public string[] Capabilities { get; init { field = value; set = null; } } = Capabilities;

    /// <summary>
    /// the ordinal set is built on the first call and reused; null Capabilities means none, and
    /// matching is case-sensitive
    /// </summary>
    public bool Has(string capability) =>
        (set ??= new HashSet<string>(Capabilities ?? [], StringComparer.Ordinal)).Contains(capability);
}
