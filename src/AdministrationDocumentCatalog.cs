using System.Text.Json.Serialization;

namespace Cyrodor.UserManagement.AspNetCore;

/// <summary>
/// The at-rest DTO of a permission catalog document: its name, its documented permissions and its menu. Each host
/// builds its catalog from this shape rather than from a call into the management service.
/// </summary>
public sealed record CatalogDocument(string Name, CatalogPermission[]? Permissions, CatalogMenuItem[]? Menu);

/// <summary>
/// One documented permission at rest: the key, its label, where the permission sits in the host's documentation,
/// and how it fits into the administrator's navigation. Member names and casing are the wire shape the
/// administration pages' catalog echo renders, so they are fixed.
/// </summary>
public sealed record CatalogPermission(
    string Key,
    string Label,
    string Module,
    string Page,
    string Parent,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] PermissionPresentation? Presentation = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string[]? GrantedBy = null);

/// <summary>
/// Where a permission appears in the administrator's navigation — which page and parent page, how that page is
/// labelled and ordered, and whether it can be assigned. Member names and casing are the wire shape the
/// administration pages' catalog echo renders, so they are fixed.
/// </summary>
public sealed record PermissionPresentation(
    string Kind,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? PageKey = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ParentPageKey = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Label = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] int Order = 0,
    bool Assignable = true,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool Hidden = false);
