using Cyrodor.UserManagement.AspNetCore;
using Cyrodor.UserManagement.Contracts;
using Microsoft.AspNetCore.Mvc;

namespace Cyrodor.UserManagement.AspNetCore.Tests;

[PermissionPages]
public enum Pages { Orders, [PageActions("View", "Approve")] Invoices }

// The controllers the tests' hosts and catalogs are built from.
[Route("catalog"), GrantedByEntry]
public sealed class CatalogController : ControllerBase
{
    [HttpGet("view"), RequiresPageAction(Pages.Orders, "View")] public string View() => "view";
    [HttpGet("entry"), RequiresSystemEntry] public string Entry() => "entry";
    [HttpGet("approve"), GrantedByPage(Pages.Invoices, "Approve")] public string Approve() => "approve";
    [HttpGet("list")] public string List() => "list";
}
