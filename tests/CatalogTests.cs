/*
 * Checks how catalog documents are built, either declared by hand with CatalogBuilder or read by
 * AppCatalog from this assembly's page enum, controller attributes and discovered actions. The
 * tests fix the key spelling and order, the parent and grant links, the presentation records, the
 * errors Build raises for undeclared references, and the camel-case JSON that Write produces.
 */
using System.Reflection;
using System.Text.Json;
using Cyrodor.UserManagement.Contracts;
using Microsoft.AspNetCore.Mvc.Controllers;

namespace Cyrodor.UserManagement.AspNetCore.Tests;

public class CatalogTests
{
    /// <summary>
    /// Only CatalogController's four actions, so AccessController's endpoints add no keys to these
    /// tests.
    /// </summary>
    static readonly ControllerActionDescriptor[] Actions = CatalogBuilder.DiscoverActions(typeof(CatalogController).Assembly)
        .Where(a => a.ControllerName == "Catalog").ToArray();

    /// <summary>
    /// A Sales module holding Orders, with OrderLines as its child page, and one menu item pointing
    /// at Orders' open key.
    /// </summary>
    static CatalogBuilder Declared() => new CatalogBuilder("crm", "CRM")
        .Module("Sales")
        .Page("Orders", "Sales", order: 2)
        .Page("OrderLines", "Sales", parentPage: "Orders")
        .Action("Orders", "Approve")
        .Menu([new CatalogMenuItem(1, null, "crm.page.Orders.open", "Orders", null, null, 1)]);

    [Fact]
    public void Builder_declares_keys_parents_and_presentations()
    {
        var document = Declared().Build();
        var byKey = document.Permissions!.ToDictionary(p => p.Key);

        // Keys come out in ordinal order, so uppercase sorts first: Approve and View precede open,
        // and OrderLines precedes Orders since 'L' sorts before 's'. Each page gets View and open
        // keys though only Approve was declared.
        Assert.Equal(["crm.entry", "crm.module.Sales", "crm.page.OrderLines.View", "crm.page.OrderLines.open",
            "crm.page.Orders.Approve", "crm.page.Orders.View", "crm.page.Orders.open"], document.Permissions!.Select(p => p.Key));
        Assert.Equal("crm.entry", byKey["crm.module.Sales"].Parent);
        Assert.Equal("crm.module.Sales", byKey["crm.page.Orders.open"].Parent);
        Assert.Equal(new PermissionPresentation("page", null, null, "Orders", 2), byKey["crm.page.Orders.open"].Presentation);
        // A page's open key is granted by holding that page's View key.
        Assert.Equal(["crm.page.Orders.View"], byKey["crm.page.Orders.open"].GrantedBy!);
        Assert.Equal("crm.page.Orders.open", byKey["crm.page.OrderLines.open"].Presentation!.ParentPageKey);
        Assert.Equal(new PermissionPresentation("action", "crm.page.Orders.open", null, "Approve"), byKey["crm.page.Orders.Approve"].Presentation);
        Assert.Equal("crm.page.Orders.open", Assert.Single(document.Menu!).PageKey);
    }

    [Fact]
    public void Endpoints_record_page_actions_skip_entry_and_hide_the_rest()
    {
        var builder = new CatalogBuilder("crm", "CRM") { AddRequiredActions = false }.Page("Orders").Endpoints(Actions);
        var document = builder.Build();

        // The system-entry endpoint gets nothing; the page-action endpoint's key is declared by the page.
        Assert.Equal(["crm.api.Catalog.Approve", "crm.api.Catalog.List", "crm.entry", "crm.page.Orders.View", "crm.page.Orders.open"],
            document.Permissions!.Select(p => p.Key));
        // Under Endpoints, List's key is hidden and has no grant source, whereas AppCatalog.Build
        // below gives the same key crm.entry as its grant and leaves it visible.
        var list = Assert.Single(document.Permissions!, p => p.Key == "crm.api.Catalog.List");
        Assert.True(list.Presentation!.Hidden);
        Assert.Null(list.GrantedBy);
        // The recorded page-action key is checked at Build.
        var undeclared = Assert.Throws<InvalidDataException>(() => new CatalogBuilder("crm", "CRM") { AddRequiredActions = false }.Endpoints(Actions).Build());
        Assert.Contains("crm.page.Orders.View on Catalog.View", undeclared.Message);
    }

    [Fact]
    public void Build_refuses_undeclared_grant_sources_and_menu_pages()
    {
        // A grant source or a menu page key that was never declared must make Build fail.
        var grant = Declared().Add(new CatalogPermission("crm.report", "Report", "", "", "crm.entry", GrantedBy: ["crm.page.Missing.View"]));
        Assert.Contains("crm.page.Missing.View as a grant source", Assert.Throws<InvalidDataException>(grant.Build).Message);
        var menu = Declared().Menu([new CatalogMenuItem(1, null, "crm.page.Missing.open", "Missing", null, null, 1)]);
        Assert.Contains("crm.page.Missing.open in the menu", Assert.Throws<InvalidDataException>(menu.Build).Message);
    }

    [Fact]
    public void Write_writes_camel_case_json_that_reads_back()
    {
        // A new GUID-named folder that does not exist yet, so the test also needs Write to create
        // it.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "catalog.json");
        Declared().Write(path);
        var text = File.ReadAllText(path);

        Assert.Contains("\"permissions\"", text);
        Assert.Contains("\"parentPageKey\"", text);
        Assert.Equivalent(Declared().Build(), JsonSerializer.Deserialize<CatalogDocument>(text, JsonSerializerOptions.Web), strict: true);
    }

    [Fact]
    public void App_catalog_reads_pages_actions_and_grant_sources()
    {
        // Reads this assembly's Pages enum: Orders gets the default View key, and Invoices gets
        // Approve from its PageActions list.
        var document = AppCatalog.Build("crm", "CRM", [], Actions);
        var byKey = document.Permissions!.ToDictionary(p => p.Key);

        Assert.Contains("crm.page.Orders.View", byKey.Keys);
        Assert.Contains("crm.page.Invoices.Approve", byKey.Keys);
        // The method's grant wins over the controller's; the controller's serves a method without one.
        Assert.Equal(["crm.page.Invoices.Approve"], byKey["crm.api.Catalog.Approve"].GrantedBy!);
        // List has no grant of its own, so it takes CatalogController's GrantedByEntry and, unlike
        // under Endpoints, is not hidden.
        Assert.Equal(["crm.entry"], byKey["crm.api.Catalog.List"].GrantedBy!);
        Assert.False(byKey["crm.api.Catalog.List"].Presentation!.Hidden);
    }

    [Fact]
    public void App_catalog_refuses_no_page_enum_and_two_grants_at_one_level()
    {
        // With empty inputs no page enum is found, so Build throws.
        Assert.Throws<InvalidDataException>(() => AppCatalog.Build("crm", "CRM", [], []));
        // DoubleGrant is no controller, so its descriptor is built by hand to reach GrantSource
        // directly.
        var both = new ControllerActionDescriptor
        {
            ControllerName = "Double", ActionName = "Both",
            MethodInfo = typeof(DoubleGrant).GetMethod(nameof(DoubleGrant.Both))!,
            ControllerTypeInfo = typeof(DoubleGrant).GetTypeInfo(),
        };
        Assert.Contains("more than one grant", Assert.Throws<InvalidDataException>(() => AppCatalog.GrantSource("crm", both)).Message);
    }

    // Not a controller, so no host discovers it.
    sealed class DoubleGrant
    {
        /// <summary>
        /// Two grant attributes on one method, the case GrantSource refuses.
        /// </summary>
        [GrantedByPage(Pages.Orders, "View"), GrantedByEntry] public void Both() { }
    }
}
