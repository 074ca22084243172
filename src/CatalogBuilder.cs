/*
 * Builds a system's permission catalog from an entry permission added by the constructor, then
 * modules, pages and page actions declared in that order, plus permissions derived from discovered
 * MVC endpoints and an optional menu. Every declaration goes through Add, which keeps one
 * permission per key. Endpoint requirements and grant references are only collected while
 * declaring. Build checks that each of them, and each menu page key, names a declared permission,
 * and Write serializes the result.
 */
using System.Reflection;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Cyrodor.UserManagement.Contracts;
namespace Cyrodor.UserManagement.AspNetCore;

/// <summary>One navigation item you publish for the others to compose into their menu.</summary>
public sealed record CatalogMenuItem(long Id, long? ParentId, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? PageKey, string Label, string? LabelAr, string? Icon, int Order);

/// <summary>
/// Your system's catalog. Every page, module, and custom action is the name in the code.
/// </summary>
public sealed class CatalogBuilder
{
    /// <summary>
    /// Ordinal keys make the built document list permissions in ordinal key order, whatever order
    /// they were declared in.
    /// </summary>
    readonly SortedDictionary<string, CatalogPermission> entries = new(StringComparer.Ordinal);
    /// <summary>
    /// Page names already declared: Page rejects a repeat, and Action and Endpoints accept only
    /// names found here.
    /// </summary>
    readonly HashSet<string> pages = new(StringComparer.Ordinal);
    /// <summary>
    /// Each item is stored as "key on Controller.Action", so Build can cut the key at the first
    /// space and still name the endpoint in its error.
    /// </summary>
    readonly List<string> declared = new();
    CatalogMenuItem[] menu = Array.Empty<CatalogMenuItem>();

    public CatalogBuilder(string system, string name)
    {
        System = system; Name = name;
        Add(new CatalogPermission(PermissionKeys.Entry(system), "Enter " + name, null, null, null, new PermissionPresentation("advanced"), null));
    }

    public string System { get; }
    public string Name { get; }
    /// <summary>The action names allowed on pages. When set, any other action name is rejected.</summary>
    public IReadOnlySet<string>? ActionNames { get; init; }
    /// <summary>Declare the page actions that discovered endpoints require, when their page is declared.</summary>
    public bool AddRequiredActions { get; init; } = true;
    public IReadOnlyDictionary<string, CatalogPermission> Permissions => entries;
    string Entry => PermissionKeys.Entry(System);

    /// <summary>
    /// A permission with the same key is overwritten, so a later declaration replaces the earlier
    /// one instead of failing.
    /// </summary>
    public CatalogBuilder Add(CatalogPermission permission) { entries[permission.Key] = permission; return this; }

    public CatalogBuilder Module(string module, string? label = null) =>
        Add(new CatalogPermission(ModuleKey(module), "Open " + (label ?? Humanize(module)) + " module", module, null, Entry, new PermissionPresentation("advanced"), null));

    /// <summary>
    /// Declare a page and its default view action.
    /// </summary>
    public CatalogBuilder Page(string page, string? module = null, string? label = null, string? parentPage = null, int order = 0, string viewAction = "View")
    {
        // The module must come first because the page's open permission takes the module
        // permission as its parent; without a module the parent is the system entry.
        if (module != null && !entries.ContainsKey(ModuleKey(module))) throw new InvalidDataException($"Declare module {module} before page {page}.");
        if (!pages.Add(page)) throw new InvalidDataException("Page " + page + " is declared twice.");
        // The open permission lists the view action key as its grant source, so granting the view
        // action grants opening the page; Action then declares that key, which Build requires.
        Add(new CatalogPermission(PermissionKeys.Open(System, page), "Open " + Humanize(page), module, page, module == null ? Entry : ModuleKey(module), new PermissionPresentation("page", null, parentPage == null ? null : PermissionKeys.Open(System, parentPage), label ?? Humanize(page), order), new[] { PermissionKeys.Page(System, page, viewAction) }));
        return Action(page, viewAction);
    }

    /// <summary>Declare an action on a page you navigate to. The name is yours.</summary>
    public CatalogBuilder Action(string page, string action, string? label = null)
    {
        // A null ActionNames accepts any action name, because the null-conditional gives null
        // rather than false.
        if (!pages.Contains(page) || ActionNames?.Contains(action) == false) throw new InvalidDataException($"Unknown page or action: {page}/{action}.");
        // The action takes the module stored on its page's open permission, which Page added right
        // after recording the page.
        var module = entries[PermissionKeys.Open(System, page)].Module;
        return Add(new CatalogPermission(PermissionKeys.Page(System, page, action), Humanize(page) + " · " + (label ?? Humanize(action)), module, page, Entry, new PermissionPresentation("action", PermissionKeys.Open(System, page), null, label ?? Humanize(action)), null));
    }

    /// <summary>
    /// Discover this application's MVC endpoints and declare the permission behind each
    /// protected endpoint requirement.
    /// </summary>
    public CatalogBuilder Endpoints(IEnumerable<ControllerActionDescriptor> actions, Func<ControllerActionDescriptor, string>? grantedBy = null,
        Func<ControllerActionDescriptor, bool>? include = null)
    {
        foreach (var item in actions)
        {
            if (include != null && !include(item)) continue;
            // Requirements come from endpoint metadata implementing IAuthorizationRequirementData;
            // missing metadata counts as no requirements.
            var requirements = (item.EndpointMetadata ?? new List<object>()).OfType<Microsoft.AspNetCore.Authorization.IAuthorizationRequirementData>()
                .SelectMany(data => data.GetRequirements()).ToArray();
            // An endpoint that asks only for system entry gets no permission of its own and is
            // skipped.
            if (requirements.OfType<SystemEntryRequirement>().Any() && !requirements.Any(r => r is CapabilityRequirement or PageActionRequirement)) continue;
            var keys = requirements.OfType<CapabilityRequirement>().SelectMany(r => r.Capabilities)
                .Concat(requirements.OfType<PageActionRequirement>().SelectMany(r => r.Keys(System))).ToArray();
            if (requirements.Any(r => r is CapabilityRequirement or PageActionRequirement))
            {
                foreach (var key in keys)
                {
                    // When AddRequiredActions is set, a missing key of the form
                    // {System}.page.{page}.{action} on a declared page is declared as that page's
                    // action, and Action can still throw if ActionNames rejects it. Every other
                    // key is left for Build to verify.
                    if (AddRequiredActions && !entries.ContainsKey(key) && PageAction(key) is { } page && pages.Contains(page.Page))
                    { Action(page.Page, page.Action); continue; }
                    declared.Add($"{key} on {item.ControllerName}.{item.ActionName}");
                }
                continue;
            }
            // An endpoint with none of these requirements gets its own API permission, hidden when
            // grantedBy is absent or returns null, otherwise listing the returned key as its grant
            // source.
            var grant = grantedBy?.Invoke(item);
            Add(new CatalogPermission(PermissionKeys.Api(System, item.ControllerName, item.ActionName), Humanize(item.ControllerName) + " · " + Humanize(item.ActionName), "API", item.ControllerName, Entry, new PermissionPresentation("advanced", Hidden: grant is null), grant is null ? null : new[] { grant }));
        }
        return this;
    }
    public CatalogBuilder Menu(IEnumerable<CatalogMenuItem> items) { menu = items.ToArray(); return this; }

    public CatalogDocument Build()
    {
        // Every problem is gathered before throwing: undeclared required keys, grant sources
        // naming no permission, and menu page keys naming no permission, so one error lists them
        // all.
        var unexpected = declared.Where(item => !entries.ContainsKey(item[..item.IndexOf(' ')]))
            .Concat(entries.Values.SelectMany(e => e.GrantedBy ?? Array.Empty<string>()).Where(key => !entries.ContainsKey(key)).Select(key => key + " as a grant source"))
            .Concat(menu.Where(item => item.PageKey is not null && !entries.ContainsKey(item.PageKey)).Select(item => item.PageKey + " in the menu")).ToArray();
        if (unexpected.Length != 0) throw new InvalidDataException("Undeclared capabilities: " + string.Join(", ", unexpected));
        return new CatalogDocument(Name, entries.Values.ToArray(), menu);
    }

    public void Write(string path)
    {
        var document = Build();
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // Web defaults give camelCase property names; the appended newline ends the file with a
        // line break.
        File.WriteAllText(path, JsonSerializer.Serialize(document, new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true }) + "\n");
    }

    /// <summary>Discovers endpoints from the application without running it.</summary>
    public static ControllerActionDescriptor[] DiscoverActions(Assembly application, string? contentRoot = null)
    {
        // The application name tells MVC which assembly to scan for controllers; the host is built
        // and disposed but never run, so no server starts.
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            ApplicationName = application.GetName().Name,
            ContentRootPath = contentRoot ?? AppContext.BaseDirectory
        });
        builder.Services.AddControllers();
        using var host = builder.Build();
        var actions = host.Services.GetRequiredService<IActionDescriptorCollectionProvider>()
            .ActionDescriptors.Items.OfType<ControllerActionDescriptor>().ToArray();
        return actions.Length == 0 ? throw new InvalidDataException("No MVC actions were discovered in " + application.GetName().Name + ".") : actions;
    }
    /// <summary>
    /// A space goes before an uppercase letter following a lowercase letter or digit, and before
    /// the last capital of a run followed by a lowercase letter: UserRoles becomes User Roles,
    /// APIKeys becomes API Keys.
    /// </summary>
    public static string Humanize(string name) => Regex.Replace(name, "(?<=[a-z0-9])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])", " ");
    string ModuleKey(string module) => System + ".module." + module;
    (string Page, string Action)? PageAction(string key)
    {
        string prefix = System + ".page.";
        // For system hr, hr.page.Users.Edit gives (Users, Edit); another prefix, a different
        // number of dots after it, or the action open gives null.
        if (!key.StartsWith(prefix, StringComparison.Ordinal)) return null;
        var parts = key[prefix.Length..].Split('.');
        return parts is [var page, var action] && action != "open" ? (page, action) : null;
    }
}
