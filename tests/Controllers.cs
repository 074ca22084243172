/*
 * Declares the test Pages enum and two controllers whose attributes cover each way an endpoint
 * states its access rule: page actions, system entry, grant sources, capability lists, caller
 * checks and anonymous access.
 */
using Cyrodor.UserManagement.AspNetCore;
using Cyrodor.UserManagement.Contracts;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Cyrodor.UserManagement.AspNetCore.Tests;

/// <summary>
/// Orders declares no actions and so has only the default View; Invoices declares View and Approve.
/// </summary>
[PermissionPages]
public enum Pages { Orders, [PageActions("View", "Approve")] Invoices }

// The controllers the tests' hosts and catalogs are built from.
[Route("catalog"), GrantedByEntry]
public sealed class CatalogController : ControllerBase
{
    [HttpGet("view"), RequiresPageAction(Pages.Orders, "View")] public string View() => "view";
    [HttpGet("entry"), RequiresSystemEntry] public string Entry() => "entry";
    /// <summary>
    /// Gives this endpoint's api key Invoices.Approve as its grant source, overriding the
    /// controller-level GrantedByEntry.
    /// </summary>
    [HttpGet("approve"), GrantedByPage(Pages.Invoices, "Approve")] public string Approve() => "approve";
    /// <summary>
    /// No attribute, so it needs its convention key crm.api.Catalog.List.
    /// </summary>
    [HttpGet("list")] public string List() => "list";
}

// Capabilities are catalog keys of system "crm", so the whole assembly still builds a catalog.
[Route("access")]
public sealed class AccessController : ControllerBase
{
    [HttpGet("all"), RequiresCapability("crm.page.Orders.View", "crm.page.Invoices.Approve")] public string All() => "all";
    [HttpGet("any"), RequiresCapability("crm.page.Orders.View", "crm.page.Invoices.Approve", AnyOf = true)] public string Any() => "any";
    /// <summary>
    /// An empty capability list; PipelineTests expect it to refuse even a grant holding both
    /// Orders.View and Invoices.Approve.
    /// </summary>
    [HttpGet("none"), RequiresCapability] public string None() => "none";
    [HttpGet("pages"), RequiresPageAction(Pages.Orders, "View", Pages.Invoices, "Approve")] public string AnyPage() => "pages";
    [HttpGet("pages-all"), RequiresPageAction(Pages.Orders, "View", Pages.Invoices, "Approve", RequireAll = true)] public string PagesAll() => "pages-all";
    [HttpGet("stacked"), RequiresPageAction(Pages.Orders, "View"), RequiresPageAction(Pages.Invoices, "Approve")] public string Stacked() => "stacked";
    [HttpGet("caller"), RequiresCaller("billing")] public string Caller() => "caller";
    [HttpGet("open"), AllowAnonymous] public string Open() => "open";
}
