/*
 * Hosts the library in an in-memory ASP.NET Core test server, with its outgoing HTTP clients
 * routed to a fake handler and its time source replaced by a settable clock. StartAsync builds the
 * app from in-memory settings and wires User Management through Join. It validates JWT bearer
 * tokens against a static RSA key, then maps the test controllers and a "/reports" endpoint. Token
 * mints tokens signed with that same key, Grants sets the fake server's reply, and GetAsync sends
 * requests through the test client.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;

namespace Cyrodor.UserManagement.AspNetCore.Tests;

/// <summary>Answers in the servers' place behind the library's named HttpClients, and keeps what was sent.</summary>
public sealed class Server : HttpMessageHandler
{
    /// <summary>
    /// Every request gets 404 until a test replaces this.
    /// </summary>
    public Func<HttpRequestMessage, HttpResponseMessage> Answer { get; set; } = _ => new(HttpStatusCode.NotFound);
    public List<(HttpRequestMessage Request, string Body)> Received { get; } = [];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // A request without content is recorded with an empty body, so tests can check what was
        // sent without reading the request again.
        Received.Add((request, request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellationToken)));
        return Answer(request);
    }

    public static HttpResponseMessage Json(object body, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = JsonContent.Create(body) };
}

/// <summary>
/// GetUtcNow returns Now, which starts at creation time and changes only when a test sets it.
/// </summary>
public sealed class Clock : TimeProvider
{
    public DateTimeOffset Now { get; set; } = DateTimeOffset.UtcNow;
    public override DateTimeOffset GetUtcNow() => Now;
}

/// <summary>An in-memory host joined as the README joins one, over the test assembly's controllers.</summary>
public sealed class TestApp : IAsyncDisposable
{
    public const string Authority = "https://id.example/realms/test";
    /// <summary>
    /// One key per test run, used by Token to sign and by the bearer options to validate, so minted
    /// tokens pass validation.
    /// </summary>
    static readonly RsaSecurityKey Key = new(RSA.Create(2048));

    /// <summary>
    /// The private init lets StartAsync put a handed-in server in place of the default one.
    /// </summary>
    public Server Server { get; private init; } = new();
    public Clock Clock { get; } = new();
    public WebApplication App { get; private set; } = null!;

    public static Dictionary<string, string?> Settings() => new()
    {
        ["UserManagement:System"] = "crm",
        ["UserManagement:Authority"] = Authority,
        ["UserManagement:ServiceUrl"] = "https://um.example",
    };

    /// <summary>A server handed in answers from the start, as a hosted service may call it then.</summary>
    public static async Task<TestApp> StartAsync(Dictionary<string, string?>? settings = null, Action<IServiceCollection>? services = null,
        Server? server = null)
    {
        var test = new TestApp { Server = server ?? new() };
        // Naming the test assembly as the application makes AddControllers find that assembly's
        // controllers.
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ApplicationName = typeof(TestApp).Assembly.GetName().Name });
        builder.WebHost.UseTestServer();
        builder.Configuration.AddInMemoryCollection(settings ?? Settings());
        var section = builder.Configuration.GetSection("UserManagement");
        Join(builder.Services, section, test.Server, test.Clock);
        builder.Services.AddAuthentication().AddUserManagementJwtBearer(section, options =>
        {
            // Because the configuration is set directly, the handler takes the issuer from here
            // instead of fetching metadata from the authority.
            options.Configuration = new OpenIdConnectConfiguration { Issuer = Authority };
            options.TokenValidationParameters.IssuerSigningKey = Key;
        });
        builder.Services.AddAuthorizationBuilder().RequireCapabilityByConvention();
        builder.Services.AddControllers();
        // The caller's changes run after every other registration, so they can replace any of
        // them.
        services?.Invoke(builder.Services);

        var app = test.App = builder.Build();
        app.UseAuthentication();
        // The access step sits between authentication and authorization, so it runs after the user
        // is authenticated and before policies are checked.
        app.UseUserManagementAccess();
        app.UseAuthorization();
        app.MapControllers();
        // The endpoint returns the subject and both page-action checks joined by spaces, so a test
        // reads all three from one response.
        app.MapGet("/reports", (HttpContext context) =>
            $"{context.GetAccessGrant()?.Subject} {context.HasPageAction(Pages.Orders, "View")} {new RequiresPageActionAttribute(Pages.Orders, "View").Allows(context)}")
            .WithName("reports");
        await app.StartAsync();
        return test;
    }

    /// <summary>AddUserManagement over the settings, its named HttpClients answered by the server.</summary>
    public static IServiceCollection Join(IServiceCollection services, IConfiguration section, Server server, TimeProvider clock)
    {
        // The clock is registered as the TimeProvider service.
        services.AddSingleton(clock);
        services.AddUserManagement(section);
        // All three named clients, including the ".Token" one, share the server as their primary
        // handler, so every outgoing call lands in Received.
        foreach (var name in new[] { UserManagementAccessClient.HttpClientName, $"{UserManagementAccessClient.HttpClientName}.Token",
            UserManagementTokenExchange.HttpClientName })
            services.AddHttpClient(name).ConfigurePrimaryHttpMessageHandler(() => server);
        return services;
    }

    /// <summary>
    /// Times are relative to now. With the default of 60, the token was issued 60 minutes ago and
    /// expires in 60. With -5, it was issued 125 minutes ago and is already expired. The times come
    /// from DateTime.UtcNow, not from Clock.
    /// </summary>
    public static string Token(string subject = "u1", string audience = "crm", string issuer = Authority, int minutes = 60, string client = "web") =>
        new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
        {
            Issuer = issuer,
            Audience = audience,
            IssuedAt = DateTime.UtcNow.AddMinutes(minutes - 120),
            NotBefore = DateTime.UtcNow.AddMinutes(minutes - 120),
            Expires = DateTime.UtcNow.AddMinutes(minutes),
            Claims = new Dictionary<string, object> { ["sub"] = subject, ["azp"] = client, ["groups"] = new[] { "staff" } },
            SigningCredentials = new SigningCredentials(Key, SecurityAlgorithms.RsaSha256),
        });

    /// <summary>User Management's answer: a grant of the system's entry and the given capabilities.</summary>
    public void Grants(params string[] capabilities) =>
        Server.Answer = _ => Server.Json(new AccessGrant("u1", ["crm.entry", .. capabilities]));

    public Task<HttpResponseMessage> GetAsync(string path, string? token = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, path);
        // With no token, the request goes out anonymous.
        if (token is not null) request.Headers.Authorization = new("Bearer", token);
        return App.GetTestClient().SendAsync(request);
    }

    public ValueTask DisposeAsync() => App.DisposeAsync();
}
