/*
 * Runs requests through a test host to check the access pipeline end to end: setting rules at
 * registration, bearer validation, one grant fetch per token and its reuse, how service answers
 * and outages end a request, and how endpoint attributes and convention keys are met from the
 * grant's capabilities. TestApp.StartAsync supplies the host, a recording service whose Received
 * list counts grant fetches, and a settable Clock.
 */
using System.Net;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Cyrodor.UserManagement.AspNetCore.Tests;

public class PipelineTests
{
    /// <summary>
    /// Each case breaks one setting rule: System "Crm" is refused, an http Authority is refused,
    /// and a ServiceUrl with user info, a query or a fragment is refused.
    /// </summary>
    [Theory]
    [InlineData("System", "Crm", "UserManagement: configure System")]
    [InlineData("Authority", "http://id.example/realms/test", "Authority must be an HTTPS URL")]
    [InlineData("ServiceUrl", "https://user@um.example", "ServiceUrl must be an HTTPS URL")]
    [InlineData("ServiceUrl", "https://um.example/?a=1", "ServiceUrl must be")]
    [InlineData("ServiceUrl", "https://um.example/#top", "ServiceUrl must be")]
    public void Registration_refuses_settings_that_break_a_rule(string key, string value, string message)
    {
        var settings = TestApp.Settings();
        settings["UserManagement:" + key] = value;
        var section = new ConfigurationBuilder().AddInMemoryCollection(settings).Build().GetSection("UserManagement");
        Assert.Contains(message, Assert.Throws<InvalidOperationException>(() => new ServiceCollection().AddUserManagement(section)).Message);
    }

    [Fact]
    public void Registration_registers_the_services_and_the_publisher_only_with_credentials()
    {
        var settings = TestApp.Settings();
        // An http Authority on the loopback address is accepted, unlike the http host refused in
        // the theory above.
        settings["UserManagement:Authority"] = "http://127.0.0.1:8080/realms/test";
        IServiceCollection Register() => new ServiceCollection().AddUserManagement(new ConfigurationBuilder().AddInMemoryCollection(settings).Build().GetSection("UserManagement"));

        var services = Register();
        foreach (var type in new[] { typeof(UserManagementAccessClient), typeof(UserManagementDirectory), typeof(UserManagementTokenExchange) })
            Assert.Contains(services, d => d.ServiceType == type);
        Assert.Contains(services, d => d.ServiceType == typeof(IAuthorizationHandler) && d.ImplementationType!.Name == "CapabilityHandler");
        // Without Publisher credentials no hosted service is registered; adding both the client id
        // and secret brings in CatalogPublisher.
        Assert.DoesNotContain(services, d => d.ServiceType == typeof(IHostedService));

        settings["UserManagement:Publisher:ClientId"] = "crm-api";
        settings["UserManagement:Publisher:ClientSecret"] = "secret";
        Assert.Contains(Register(), d => d.ServiceType == typeof(IHostedService) && d.ImplementationType!.Name == "CatalogPublisher");
    }

    /// <summary>
    /// Only a current token from the configured authority for the system's audience passes; another
    /// audience, another issuer or a token that expired five minutes ago gets 401.
    /// </summary>
    public static TheoryData<string, HttpStatusCode> Bearers => new()
    {
        { TestApp.Token(), HttpStatusCode.OK },
        { TestApp.Token(audience: "billing"), HttpStatusCode.Unauthorized },
        { TestApp.Token(issuer: "https://other.example/realms/test"), HttpStatusCode.Unauthorized },
        { TestApp.Token(minutes: -5), HttpStatusCode.Unauthorized },
    };

    [Theory, MemberData(nameof(Bearers))]
    public async Task Bearer_must_be_for_the_system_from_the_authority_and_current(string token, HttpStatusCode expected)
    {
        await using var test = await TestApp.StartAsync();
        test.Grants();
        Assert.Equal(expected, (await test.GetAsync("/catalog/entry", token)).StatusCode);
    }

    [Fact]
    public async Task One_fetch_serves_the_request_and_a_fresh_grant_is_reused()
    {
        await using var test = await TestApp.StartAsync();
        test.Grants();
        var token = TestApp.Token();

        // The first request makes exactly one grant fetch, to the service's access endpoint for
        // system crm, carrying the caller's bearer.
        Assert.Equal(HttpStatusCode.OK, (await test.GetAsync("/catalog/entry", token)).StatusCode);
        var (request, _) = Assert.Single(test.Server.Received);
        Assert.Equal("https://um.example/api/systems/crm/access", request.RequestUri!.ToString());
        Assert.Equal($"Bearer {token}", request.Headers.Authorization!.ToString());

        // 59 seconds later the same token is served from the cached grant, with no second fetch.
        test.Clock.Now += TimeSpan.FromSeconds(59);
        Assert.Equal(HttpStatusCode.OK, (await test.GetAsync("/catalog/entry", token)).StatusCode);
        Assert.Single(test.Server.Received);
    }

    /// <summary>
    /// The service answering 401 or 403 ends in 403, a 500 ends in 503, a grant for a subject other
    /// than the token's ends in 403, and a grant without crm.entry ends in 403 even on the entry
    /// endpoint.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.Unauthorized, "u1", true, HttpStatusCode.Forbidden)]
    [InlineData(HttpStatusCode.Forbidden, "u1", true, HttpStatusCode.Forbidden)]
    [InlineData(HttpStatusCode.InternalServerError, "u1", true, HttpStatusCode.ServiceUnavailable)]
    [InlineData(HttpStatusCode.OK, "u2", true, HttpStatusCode.Forbidden)]
    [InlineData(HttpStatusCode.OK, "u1", false, HttpStatusCode.Forbidden)]
    public async Task Grant_refused_unavailable_or_unfit_ends_the_request(HttpStatusCode answer, string subject, bool entry, HttpStatusCode expected)
    {
        await using var test = await TestApp.StartAsync();
        test.Server.Answer = _ => Server.Json(new AccessGrant(subject, entry ? ["crm.entry"] : []), answer);
        Assert.Equal(expected, (await test.GetAsync("/catalog/entry", TestApp.Token())).StatusCode);
    }

    /// <summary>
    /// After 61 seconds the grant is fetched again; if that fetch fails the cached grant still
    /// serves, but not after 961 seconds, nor past the grant's own ValidUntil, as in the 100 and
    /// 120 case.
    /// </summary>
    [Theory]
    [InlineData(null, 61, HttpStatusCode.OK)]
    [InlineData(null, 961, HttpStatusCode.ServiceUnavailable)]
    [InlineData(100, 120, HttpStatusCode.ServiceUnavailable)]
    public async Task Outage_falls_back_to_the_cached_grant_within_the_stale_window(int? validFor, int later, HttpStatusCode expected)
    {
        await using var test = await TestApp.StartAsync();
        DateTimeOffset? validUntil = validFor is { } seconds ? test.Clock.Now.AddSeconds(seconds) : null;
        test.Server.Answer = _ => Server.Json(new AccessGrant("u1", ["crm.entry"], ValidUntil: validUntil));
        var token = TestApp.Token();
        Assert.Equal(HttpStatusCode.OK, (await test.GetAsync("/catalog/entry", token)).StatusCode);

        test.Clock.Now += TimeSpan.FromSeconds(later);
        test.Server.Answer = _ => new(HttpStatusCode.ServiceUnavailable);
        Assert.Equal(expected, (await test.GetAsync("/catalog/entry", token)).StatusCode);
        // Both cases show the new fetch was tried before falling back or failing.
        Assert.Equal(2, test.Server.Received.Count);
    }

    [Fact]
    public async Task Granted_handler_that_answers_false_ends_the_request()
    {
        // A handler answering false ends the request with the status it set, 423 here, and an
        // empty body.
        await using var test = await TestApp.StartAsync(services: s => s.AddSingleton<IAccessGrantedHandler, Refuse>());
        test.Grants();
        var response = await test.GetAsync("/catalog/entry", TestApp.Token());
        Assert.Equal(HttpStatusCode.Locked, response.StatusCode);
        Assert.Empty(await response.Content.ReadAsStringAsync());
    }

    sealed class Refuse : IAccessGrantedHandler
    {
        public Task<bool> OnGrantedAsync(HttpContext context, AccessGrant grant)
        {
            context.Response.StatusCode = StatusCodes.Status423Locked;
            return Task.FromResult(false);
        }
    }

    [Fact]
    public async Task Anonymous_endpoint_passes_without_a_fetch()
    {
        await using var test = await TestApp.StartAsync();
        // AllowAnonymous endpoints are served without any grant fetch, even with a bearer.
        Assert.Equal(HttpStatusCode.OK, (await test.GetAsync("/access/open", TestApp.Token())).StatusCode);
        Assert.Empty(test.Server.Received);
    }

    /// <summary>
    /// RequiresCapability needs all listed keys unless AnyOf asks for one, and a bare
    /// RequiresCapability refuses whatever is held. RequiresPageAction with several pairs needs any
    /// one unless RequireAll is set, and stacked attributes must each pass. RequiresCaller also
    /// checks the token's client, and /catalog/view is met by its page-action key.
    /// </summary>
    [Theory]
    [InlineData("/access/all", "web", "crm.page.Orders.View", HttpStatusCode.Forbidden)]
    [InlineData("/access/all", "web", "crm.page.Orders.View crm.page.Invoices.Approve", HttpStatusCode.OK)]
    [InlineData("/access/any", "web", "crm.page.Invoices.Approve", HttpStatusCode.OK)]
    [InlineData("/access/any", "web", "", HttpStatusCode.Forbidden)]
    [InlineData("/access/none", "web", "crm.page.Orders.View crm.page.Invoices.Approve", HttpStatusCode.Forbidden)]
    [InlineData("/access/pages", "web", "crm.page.Invoices.Approve", HttpStatusCode.OK)]
    [InlineData("/access/pages", "web", "crm.page.Invoices.View", HttpStatusCode.Forbidden)]
    [InlineData("/access/pages-all", "web", "crm.page.Invoices.Approve", HttpStatusCode.Forbidden)]
    [InlineData("/access/pages-all", "web", "crm.page.Orders.View crm.page.Invoices.Approve", HttpStatusCode.OK)]
    [InlineData("/access/stacked", "web", "crm.page.Orders.View", HttpStatusCode.Forbidden)]
    [InlineData("/access/stacked", "web", "crm.page.Orders.View crm.page.Invoices.Approve", HttpStatusCode.OK)]
    [InlineData("/catalog/entry", "web", "", HttpStatusCode.OK)]
    [InlineData("/access/caller", "billing", "crm.api.Access.Caller", HttpStatusCode.OK)]
    [InlineData("/access/caller", "web", "crm.api.Access.Caller", HttpStatusCode.Forbidden)]
    // By convention: controller actions, a named minimal API, and an endpoint that declares its own requirement.
    [InlineData("/catalog/list", "web", "crm.api.Catalog.List", HttpStatusCode.OK)]
    [InlineData("/catalog/list", "web", "crm.api.Catalog.View", HttpStatusCode.Forbidden)]
    [InlineData("/reports", "web", "crm.api.reports", HttpStatusCode.OK)]
    [InlineData("/reports", "web", "crm.api.Catalog.List", HttpStatusCode.Forbidden)]
    [InlineData("/catalog/view", "web", "crm.page.Orders.View", HttpStatusCode.OK)]
    public async Task Endpoint_requirements_are_met_from_the_grant(string path, string client, string capabilities, HttpStatusCode expected)
    {
        await using var test = await TestApp.StartAsync();
        // RemoveEmptyEntries turns an empty string into no capabilities.
        test.Grants(capabilities.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        Assert.Equal(expected, (await test.GetAsync(path, TestApp.Token(client: client))).StatusCode);
    }

    [Fact]
    public async Task Grant_is_read_in_code()
    {
        await using var test = await TestApp.StartAsync();
        test.Grants("crm.api.reports", "crm.page.Orders.View");
        // The answer shows the grant's subject and two checks made in the endpoint's code, both
        // true with these capabilities.
        Assert.Equal("u1 True True", await (await test.GetAsync("/reports", TestApp.Token())).Content.ReadAsStringAsync());

        var attribute = new RequiresPageActionAttribute(Pages.Orders, "View", Pages.Invoices, "Approve") { RequireAll = true };
        Assert.True(attribute.Allows("crm", ["crm.page.Orders.View", "crm.page.Invoices.Approve"]));
        // Keys compare case-sensitively: lowercase approve does not match Approve.
        Assert.False(attribute.Allows("crm", ["crm.page.Orders.View", "crm.page.Invoices.approve"]));
        // A context holding no grant allows nothing.
        Assert.False(attribute.Allows(new DefaultHttpContext()));
        Assert.False(new DefaultHttpContext().HasPageAction(Pages.Orders, "View"));

        var grant = new AccessGrant("u1", ["crm.entry"]);
        Assert.True(grant.Has("crm.entry"));
        // Has looks only at the grant's Capabilities, so an emptied copy made with with lacks even
        // crm.entry.
        Assert.False((grant with { Capabilities = [] }).Has("crm.entry"));
    }
}
