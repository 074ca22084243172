/*
 * Immutable menu item with an optional parent Id, page key, two labels, an icon and an order.
 */
namespace Cyrodor.UserManagement.AspNetCore;

public sealed record MenuEntry(long Id, long? ParentId, string? PageKey, string? Label, string? LabelAr, string? Icon, int Order);
