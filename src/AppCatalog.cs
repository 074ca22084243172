/*
 * Builds a system's catalog document by reflection, from its pages, page actions and endpoints.
 * Build searches the given assemblies and their references for enums marked [PermissionPages].
 * Each member of those enums becomes a page, and its PageActionsAttribute adds actions other than
 * "View". The endpoints then go to the builder along with GrantSource, which turns a GrantedByPage
 * or GrantedByEntry attribute into a permission key. Build throws InvalidDataException when no
 * such enum exists or when one level names two grants.
 */
using System.IO;
using System.Reflection;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Cyrodor.UserManagement.Contracts;

namespace Cyrodor.UserManagement.AspNetCore;

public static class AppCatalog
{
    // the enum marked [PermissionPages], reachable from `assemblies` (the app plus the
    // framework-consumed libraries that reference Cyrodor.UserManagement.Contracts) or
    // from `actions`
    public static CatalogDocument Build(
        string system,
        string name,
        IEnumerable<Assembly> assemblies,
        IEnumerable<ControllerActionDescriptor> actions)
    {
        // Materialized once because the actions are read twice: once for their assemblies and once
        // for the endpoints.
        var described = actions.ToArray();
        // Adding the controllers' assemblies finds page enums in controller libraries not passed
        // in; an assembly listed twice is scanned once.
        var enums = PageEnums(assemblies.Concat(described.Select(a => a.ControllerTypeInfo.Assembly))).ToArray();
        if (enums.Length == 0)
            throw new InvalidDataException($"No enum marked [PermissionPages] was found for {system}; mark the enum of its pages.");

        var builder = new CatalogBuilder(system, name) { AddRequiredActions = false };
        // Public static fields of an enum are exactly its members, so the instance backing field
        // is left out.
        foreach (var page in enums.SelectMany(type => type.GetFields(BindingFlags.Public | BindingFlags.Static)))
        {
            builder.Page(page.Name);
            foreach (var action in page.GetCustomAttribute<PageActionsAttribute>()?.Actions ?? [])
                if (action != "View")
                    builder.Action(page.Name, action);
        }

        builder.Endpoints(described, action => GrantSource(system, action));
        return builder.Build();
    }

    // how a page-gated endpoint's access is declared, or null when the request enforces nothing
    public static string? GrantSource(string system, ControllerActionDescriptor action)
    {
        // A grant on the method wins, and the controller's grant is used only when the method has
        // none; a grant at each level is not an error.
        var attribute = Single(action.MethodInfo.GetCustomAttributes(true), action)
            ?? Single(action.ControllerTypeInfo.GetCustomAttributes(true), action);

        // Any other result, including no grant at all, yields null.
        return attribute switch
        {
            GrantedByPageAttribute gate => PermissionKeys.Page(system, gate.Page, gate.Action),
            GrantedByEntryAttribute => PermissionKeys.Entry(system),
            _ => null
        };
    }

    private static object? Single(object[] attributes, ControllerActionDescriptor action)
    {
        var grants = attributes
            .Where(a => a is GrantedByPageAttribute or GrantedByEntryAttribute)
            .ToArray();

        // Two grant attributes at one level throw at once, even when the other level has none.
        if (grants.Length > 1)
            throw new InvalidDataException($"{action.ControllerName}.{action.ActionName} names more than one grant at the same level.");

        return grants.SingleOrDefault();
    }

    // an enum that names the app's pages is the enum marked [PermissionPages]
    private static IEnumerable<Type> PageEnums(IEnumerable<Assembly> roots)
    {
        var visited = new HashSet<string>(StringComparer.Ordinal);
        var queue = new Queue<Assembly>(roots);
        var enums = new List<Type>();

        while (queue.TryDequeue(out var assembly))
        {
            // FullName dedupes assemblies reached both as roots and as references.
            if (!visited.Add(assembly.FullName!)) continue;

            var references = assembly.GetReferencedAssemblies();
            // Only assemblies that reference the contracts can define a marked enum, but the
            // others are still walked for their references.
            if (references.Any(r => r.Name == ContractsAssembly))
                enums.AddRange(Types(assembly).Where(t => t.IsEnum && t.IsDefined(typeof(PermissionPagesAttribute), false)));

            // Framework and contracts assemblies are not walked. References that fail to load are
            // skipped and the walk goes on.
            foreach (var reference in references)
                if (!IsFramework(reference.Name) && !visited.Contains(reference.FullName))
                    try { queue.Enqueue(Assembly.Load(reference)); }
                    catch (Exception e) when (e is FileNotFoundException or FileLoadException or BadImageFormatException) { }
        }

        // Ordinal ordering by full name keeps the page order the same whatever order the
        // assemblies load in.
        return enums.Distinct().OrderBy(t => t.FullName, StringComparer.Ordinal);
    }

    /// <summary>
    /// "System" has no trailing dot, so any name starting with those letters counts as framework;
    /// "Microsoft." needs the dot.
    /// </summary>
    private static bool IsFramework(string? name) =>
        name is null or "mscorlib" or "netstandard"
            || name == ContractsAssembly
            || name.StartsWith("System", StringComparison.Ordinal)
            || name.StartsWith("Microsoft.", StringComparison.Ordinal);

    private static IEnumerable<Type> Types(Assembly assembly)
    {
        // On a partial load the types that did load are kept, and the null entries are dropped.
        try { return assembly.GetTypes(); }
        catch (ReflectionTypeLoadException e) { return e.Types.OfType<Type>(); }
    }

    private static readonly string ContractsAssembly = typeof(PermissionPagesAttribute).Assembly.GetName().Name!;
}
