using Cyrodor.UserManagement.AspNetCore;
using Cyrodor.UserManagement.Contracts;
using Microsoft.AspNetCore.Mvc;

namespace Cyrodor.UserManagement.Example;

[ApiController, Route("orders")]
public sealed class OrdersController(UserManagementDirectory directory) : ControllerBase
{
    // No requirement of its own: the convention asks for orders.api.Orders.List, which Orders.View grants.
    [HttpGet, GrantedByPage(Pages.Orders, Actions.View)]
    public string[] List() => ["order-1", "order-2"];

    [HttpPost("{id}/approve"), RequiresPageAction(Pages.Orders, Actions.Approve)]
    public string Approve(string id) => $"{id} approved";

    [HttpGet("reports"), RequiresCapability("orders.page.Reports.View", "orders.page.Orders.Approve", AnyOf = true)]
    public string Reports() => "report";

    [HttpGet("me"), RequiresSystemEntry]
    public AccessGrant? Me() => HttpContext.GetAccessGrant();

    // Entry grants its convention capability; the caller must still be the billing client.
    [HttpGet("feed"), RequiresCaller("billing"), GrantedByEntry]
    public string Feed() => "feed";

    [HttpGet("approvers"), RequiresPageAction(Pages.Orders, Actions.Approve)]
    public Task<CapabilityHolders> Approvers() => directory.PageActionHoldersAsync(Pages.Orders, Actions.Approve);
}
