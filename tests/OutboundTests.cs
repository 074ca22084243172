/*
 * Tests the calls the library makes out to the broker and the User Management service: holder
 * lookups under a client-credentials token, token exchange and refresh with their error mapping,
 * bearer forwarding on named HttpClients, and catalog publishing at host start. A recording Server
 * answers every request through its Answer function and keeps each request and body in Received,
 * and a fake Clock fixes the time that expiries count from.
 */
using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Cyrodor.UserManagement.AspNetCore.Tests;

/// <summary>
/// Used with PageActionHoldersAsync to build page-action keys from enum constants.
/// </summary>
public enum Actions { View, Approve }

public class OutboundTests
{
    const string TokenUrl = TestApp.Authority + "/protocol/openid-connect/token";
    /// <summary>
    /// The form-encoded exchange fields; the tests put the client credentials ahead of them and may
    /// append requested_token_type.
    /// </summary>
    const string ExchangeForm = "grant_type=urn%3Aietf%3Aparams%3Aoauth%3Agrant-type%3Atoken-exchange&subject_token=caller"
        + "&subject_token_type=urn%3Aietf%3Aparams%3Aoauth%3Atoken-type%3Aaccess_token&audience=billing";
    readonly Server server = new();
    readonly Clock clock = new();

    /// <summary>
    /// Starts from TestApp's base settings and sets each "key=value" pair under UserManagement; a
    /// value must hold no '=', since only the text up to the next '=' is kept.
    /// </summary>
    static Dictionary<string, string?> Settings(params string[] pairs)
    {
        var settings = TestApp.Settings();
        foreach (var pair in pairs) settings["UserManagement:" + pair.Split('=')[0]] = pair.Split('=')[1];
        return settings;
    }

    static readonly string[] Publisher = ["Publisher:ClientId=crm-api", "Publisher:ClientSecret=secret"];
    static readonly string[] Exchange = ["TokenExchange:ClientId=crm-api", "TokenExchange:ClientSecret=secret"];

    /// <summary>
    /// Resolves T from a fresh container that TestApp.Join wires to the recording server and fake
    /// clock, so each call gets a new service with its own settings.
    /// </summary>
    T Service<T>(params string[] settings) where T : notnull => TestApp.Join(new ServiceCollection(),
        new ConfigurationBuilder().AddInMemoryCollection(Settings(settings)).Build().GetSection("UserManagement"), server, clock)
        .BuildServiceProvider().GetRequiredService<T>();

    // The broker's token endpoint answers a service token; anything else answers what `other` makes.
    static Func<HttpRequestMessage, HttpResponseMessage> Broker(Func<HttpResponseMessage> other) => request =>
        request.RequestUri!.AbsolutePath.EndsWith("/token") ? Server.Json(new { access_token = "service" }) : other();

    [Fact]
    public async Task Holders_are_asked_with_a_client_credentials_token()
    {
        var directory = Service<UserManagementDirectory>(Publisher);
        var id = Guid.NewGuid();
        server.Answer = Broker(() => Server.Json(new CapabilityHolders([new CapabilityHolder("u1", id, "Ann")], [])));

        // The '&' in the key must reach the service escaped as %26, or it would split the query.
        Assert.Equal(id, Assert.Single((await directory.HoldersAsync("crm.page.A&B.View")).Holders).LocalUserId);
        // Received[0] is the client-credentials token request and Received[1] the holders call
        // made with its token.
        Assert.Equal(TokenUrl, server.Received[0].Request.RequestUri!.ToString());
        Assert.Equal("grant_type=client_credentials&client_id=crm-api&client_secret=secret", server.Received[0].Body);
        Assert.Equal("https://um.example/api/systems/crm/holders?capability=crm.page.A%26B.View", server.Received[1].Request.RequestUri!.AbsoluteUri);
        Assert.Equal("Bearer service", server.Received[1].Request.Headers.Authorization!.ToString());

        await directory.PageActionHoldersAsync(Pages.Orders, Actions.Approve);
        // Index 3: the second lookup fetched a token again before its holders call, and the enum
        // pair is spelled crm.page.Orders.Approve.
        Assert.EndsWith("?capability=crm.page.Orders.Approve", server.Received[3].Request.RequestUri!.AbsoluteUri);
    }

    [Fact]
    public async Task Holders_need_the_publisher_credentials()
    {
        // Without Publisher credentials the lookup throws before sending anything.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Service<UserManagementDirectory>().HoldersAsync("crm.entry"));
        Assert.Empty(server.Received);
    }

    [Fact]
    public async Task Exchange_posts_the_token_exchange_form_and_counts_expiries_on_the_clock()
    {
        var exchange = Service<UserManagementTokenExchange>(Exchange);
        server.Answer = _ => Server.Json(new { access_token = "downstream", expires_in = 300, refresh_token = "renew", refresh_expires_in = 1800 });

        var tokens = await exchange.ExchangeAsync("caller", "billing", renewable: true);
        // Expiries are the clock's time plus expires_in and refresh_expires_in seconds: 300 gives
        // five minutes, 1800 thirty.
        Assert.Equal(new ExchangedTokens("downstream", clock.Now.AddSeconds(300), "renew", clock.Now.AddSeconds(1800)), tokens);
        Assert.Equal(TokenUrl, server.Received[0].Request.RequestUri!.ToString());
        // Asking for a renewable token appends a requested_token_type for a refresh token after
        // the exchange fields.
        Assert.Equal("client_id=crm-api&client_secret=secret&" + ExchangeForm
            + "&requested_token_type=urn%3Aietf%3Aparams%3Aoauth%3Atoken-type%3Arefresh_token", server.Received[0].Body);
    }

    [Fact]
    public async Task Refresh_goes_to_the_configured_endpoint_and_renewal_needs_a_refresh_token()
    {
        // TokenEndpoint replaces the token URL otherwise derived from the authority.
        var exchange = Service<UserManagementTokenExchange>([.. Exchange, "TokenExchange:TokenEndpoint=https://broker.example/token"]);
        server.Answer = _ => Server.Json(new { access_token = "downstream", expires_in = 300, refresh_token = "renewed" });

        Assert.Equal("renewed", (await exchange.RefreshAsync("renew")).RefreshToken);
        Assert.Equal("https://broker.example/token", server.Received[0].Request.RequestUri!.ToString());
        Assert.Equal("client_id=crm-api&client_secret=secret&grant_type=refresh_token&refresh_token=renew", server.Received[0].Body);

        server.Answer = _ => Server.Json(new { access_token = "downstream", expires_in = 300 });
        Assert.Null((await exchange.ExchangeAsync("caller", "billing", renewable: false)).RefreshToken);
        // A renewable exchange whose answer has no refresh token counts as refused, while the
        // non-renewable one just leaves RefreshToken null.
        var refused = await Assert.ThrowsAsync<TokenExchangeException>(() => exchange.ExchangeAsync("caller", "billing", renewable: true));
        Assert.Equal(TokenExchangeFailure.Rejected, refused.Failure);
    }

    /// <summary>
    /// A 4xx answer gives Rejected, with the body's error field when present and the status name
    /// otherwise; a 5xx answer, a 200 answer with no access token, and an unreachable broker give
    /// Unavailable. With status 0 the handler throws HttpRequestException instead of answering.
    /// </summary>
    [Theory]
    [InlineData(400, "{\"error\":\"invalid_grant\"}", TokenExchangeFailure.Rejected, "invalid_grant")]
    [InlineData(401, "<html>", TokenExchangeFailure.Rejected, "Unauthorized")]
    [InlineData(403, "{}", TokenExchangeFailure.Rejected, "Forbidden")]
    [InlineData(502, "<html>", TokenExchangeFailure.Unavailable, "502")]
    [InlineData(200, "{\"expires_in\":300}", TokenExchangeFailure.Unavailable, "200")]
    [InlineData(0, "", TokenExchangeFailure.Unavailable, "could not be reached")]
    public async Task Exchange_failures_say_whether_the_broker_refused(int status, string body, TokenExchangeFailure failure, string message)
    {
        var exchange = Service<UserManagementTokenExchange>(Exchange);
        server.Answer = _ => status == 0 ? throw new HttpRequestException("refused")
            : new((HttpStatusCode)status) { Content = new StringContent(body, null, "application/json") };

        var thrown = await Assert.ThrowsAsync<TokenExchangeException>(() => exchange.ExchangeAsync("caller", "billing", renewable: false));
        Assert.Equal(failure, thrown.Failure);
        Assert.Contains(message, thrown.Message);
    }

    [Fact]
    public async Task Exchange_refuses_blank_input_and_a_missing_client()
    {
        // A whitespace-only subject token and an empty refresh token are argument errors; missing
        // TokenExchange credentials are a configuration error.
        await Assert.ThrowsAsync<ArgumentException>(() => Service<UserManagementTokenExchange>(Exchange).ExchangeAsync(" ", "billing", false));
        await Assert.ThrowsAsync<ArgumentException>(() => Service<UserManagementTokenExchange>(Exchange).RefreshAsync(""));
        await Assert.ThrowsAsync<InvalidOperationException>(() => Service<UserManagementTokenExchange>().ExchangeAsync("caller", "billing", false));
    }

    [Fact]
    public async Task Forwarding_sends_the_served_request_bearer_and_none_without_a_request()
    {
        var downstream = new Server();
        await using var test = await TestApp.StartAsync(services: services =>
        {
            // The named client forwards the bearer of the request being served, and its primary
            // handler is the downstream recorder.
            services.AddHttpClient("downstream").ForwardUserManagementToken().ConfigurePrimaryHttpMessageHandler(() => downstream);
            services.AddSingleton<IAccessGrantedHandler, CallDownstream>();
        });
        // CallDownstream runs once the grant is given, inside the request, so its call carries the
        // caller's token.
        test.Grants();
        var token = TestApp.Token();

        Assert.Equal(HttpStatusCode.OK, (await test.GetAsync("/catalog/entry", token)).StatusCode);
        Assert.Equal($"Bearer {token}", Assert.Single(downstream.Received).Request.Headers.Authorization!.ToString());

        // Called outside any request, the same client adds no Authorization header; CallDownstream
        // never touches its null arguments.
        await new CallDownstream(test.App.Services.GetRequiredService<IHttpClientFactory>()).OnGrantedAsync(null!, null!);
        Assert.Null(downstream.Received[1].Request.Headers.Authorization);
    }

    sealed class CallDownstream(IHttpClientFactory clients) : IAccessGrantedHandler
    {
        public async Task<bool> OnGrantedAsync(HttpContext context, AccessGrant grant)
        {
            await clients.CreateClient("downstream").GetAsync("https://downstream.example/orders");
            return true;
        }
    }

    /// <summary>
    /// Waits at most 40 seconds for CatalogPublisher's ExecuteTask, found by type name among the
    /// hosted background services; the tests rely on that task ending once the catalog is
    /// registered.
    /// </summary>
    static Task Published(TestApp test) => test.App.Services.GetServices<IHostedService>().OfType<BackgroundService>()
        .Single(service => service.GetType().Name == "CatalogPublisher").ExecuteTask!.WaitAsync(TimeSpan.FromSeconds(40));

    /// <summary>
    /// The registration summary the catalog endpoint answers, in the shape the stub service
    /// returns.
    /// </summary>
    static readonly object Registered = new { permissions = 1, retired = Array.Empty<string>(), retiredWithGrants = Array.Empty<string>(), menuSeeded = false, changed = true };

    [Fact]
    public async Task Publisher_builds_the_catalog_and_registers_it_once()
    {
        // Token requests get the service token; everything else, including the PUT, gets the
        // registration summary.
        server.Answer = Broker(() => Server.Json(Registered));
        await using var test = await TestApp.StartAsync(Settings(Publisher), server: server);
        await Published(test);

        // Exactly one PUT: a successful registration is not repeated.
        var (put, body) = Assert.Single(test.Server.Received, r => r.Request.Method == HttpMethod.Put);
        Assert.Equal("https://um.example/internal/catalogs/crm", put.RequestUri!.ToString());
        Assert.Equal("Bearer service", put.Headers.Authorization!.ToString());
        Assert.Equal("application/json", put.Content!.Headers.ContentType!.MediaType);
        var catalog = JsonSerializer.Deserialize<CatalogDocument>(body, JsonSerializerOptions.Web)!;
        Assert.Contains(catalog.Permissions!, p => p.Key == "crm.page.Invoices.Approve");
        Assert.Contains(catalog.Permissions!, p => p.Key == "crm.api.Catalog.List" && p.GrantedBy![0] == "crm.entry");
    }

    [Fact]
    public async Task Publisher_sends_the_catalog_file_and_retries_a_timeout_and_a_failed_answer()
    {
        var path = Path.GetTempFileName();
        File.WriteAllText(path, "{\"name\":\"from file\"}");
        var (calls, puts) = (0, 0);
        // The catalog file is sent as written, not rebuilt; the first PUT gets 502 Bad Gateway and
        // the next succeeds, and the counters let each fault happen once.
        var broker = Broker(() => ++puts == 1 ? new(HttpStatusCode.BadGateway) : Server.Json(Registered));
        // The first token request times out, as HttpClient reports it.
        server.Answer = request => ++calls == 1 ? throw new TaskCanceledException() : broker(request);
        await using var test = await TestApp.StartAsync(Settings([.. Publisher, "Publisher:CatalogPath=" + path]), server: server);
        await Published(test);

        // Two identical PUTs show both faults were retried, the token timeout before any PUT was
        // sent.
        Assert.Equal(["{\"name\":\"from file\"}", "{\"name\":\"from file\"}"],
            test.Server.Received.Where(r => r.Request.Method == HttpMethod.Put).Select(r => r.Body));
    }

    [Fact]
    public async Task Publisher_fails_the_start_of_a_host_without_a_page_enum()
    {
        // The application name is the library's own assembly, which holds no page enum, so the
        // publisher makes StartAsync throw.
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { ApplicationName = typeof(CatalogBuilder).Assembly.GetName().Name });
        builder.Services.AddUserManagement(new ConfigurationBuilder().AddInMemoryCollection(Settings(Publisher)).Build().GetSection("UserManagement"));
        using var host = builder.Build();
        await Assert.ThrowsAsync<InvalidDataException>(() => host.StartAsync());
    }
}
