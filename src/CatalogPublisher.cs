/*
 * Publishes the system's permission catalog to the user management service as a hosted background
 * service. StartAsync builds the catalog in process from the running app's MVC actions unless a
 * catalog file path is configured. It must store that text before base.StartAsync launches
 * ExecuteAsync. ExecuteAsync then PUTs the catalog with a service-account bearer token, retrying
 * on transient failures until an attempt succeeds or the host stops.
 */
using System.Net.Http.Json;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Cyrodor.UserManagement.Contracts;

namespace Cyrodor.UserManagement.AspNetCore;

internal sealed class CatalogPublisher(IHttpClientFactory clients, IOptions<UserManagementOptions> options,
    IHostEnvironment environment, IServiceProvider services, ILogger<CatalogPublisher> logger) : BackgroundService
{
    public const string TokenClientName = "Cyrodor.UserManagement.Token";
    /// <summary>
    /// Serialized catalog built at start; null means ExecuteAsync reads the configured file
    /// instead.
    /// </summary>
    string? built;

    public override Task StartAsync(CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(options.Value.Publisher.CatalogPath))
        {
            var app = options.Value;
            var actions = services.GetService<IActionDescriptorCollectionProvider>()?.ActionDescriptors.Items.OfType<ControllerActionDescriptor>()
                ?? Enumerable.Empty<ControllerActionDescriptor>();
            // When the assembly is not found, an empty assembly list is passed to AppCatalog.Build
            // along with the discovered actions.
            Assembly? application = ApplicationAssembly(environment.ApplicationName);
            var document = AppCatalog.Build(app.System, app.DisplayName, application is null ? Array.Empty<Assembly>() : new[] { application }, actions);
            built = JsonSerializer.Serialize(document, JsonSerializerOptions.Web);
            logger.LogInformation("Built the {System} catalog: {Count} permissions.", app.System, document.Permissions.Length);
        }
        return base.StartAsync(cancellationToken);
    }

    protected override async Task ExecuteAsync(CancellationToken stopping)
    {
        var app = options.Value;
        while (!stopping.IsCancellationRequested)
        {
            try
            {
                // The file is read again on every attempt, so a file written or corrected between
                // retries is picked up.
                string catalog = built ?? await File.ReadAllTextAsync(app.Publisher.CatalogPath!, stopping);
                using var client = clients.CreateClient(TokenClientName);
                // TrimEnd keeps a configured trailing slash from doubling in the URL.
                using var request = new HttpRequestMessage(HttpMethod.Put, app.ServiceUrl.TrimEnd('/') + "/internal/catalogs/" + app.System);
                // A fresh client-credentials token of the publisher's client is fetched on each
                // attempt.
                request.Headers.Authorization = new ("Bearer", await ServiceAccountToken.RequestAsync(clients, app, stopping));
                request.Content = new StringContent(catalog, Encoding.UTF8, "application/json");
                using var response = await client.SendAsync(request, stopping);
                // Any non-success status, client errors included, becomes an HttpRequestException
                // and is therefore retried.
                if (!response.IsSuccessStatusCode) throw new HttpRequestException("Registration returned " + (int)response.StatusCode + ".");
                var changes = await response.Content.ReadFromJsonAsync<PublishResult>(stopping) ?? throw new InvalidDataException("Registration returned no result.");
                // A missing Retired array in the response counts as zero.
                logger.LogInformation("Registered {Count} permissions; retired {RetiredCount}; menu {MenuSeeded}; role drift {Drift}.",
                    changes.Permissions, changes.Retired?.Length ?? 0, changes.MenuSeeded ? "seeded" : "current", changes.Changed ? "repaired" : "none");
                break;
            }
            catch (Exception exception) when (!stopping.IsCancellationRequested && (exception is HttpRequestException or IOException
                or TimeoutException or TaskCanceledException or InvalidDataException or JsonException))
            {
                // Only the listed exception types are retried, and only while the host runs; any
                // other exception, or one raised after stopping is requested, leaves ExecuteAsync.
                logger.LogWarning(exception, "Unable to register the {System} catalog. Retrying.", app.System);
                // A client timeout is a TaskCanceledException while stopping is not cancelled.
                // The delay is a fixed 15 seconds with no backoff. Shutdown cancels the wait.
                await Task.Delay(TimeSpan.FromSeconds(15), stopping);
            }
        }
    }

    static Assembly? ApplicationAssembly(string name)
    {
        Assembly? entry = Assembly.GetEntryAssembly();
        // The entry assembly is reused when its name matches; otherwise the name is loaded, and an
        // empty name or a load failure gives null.
        if (entry?.GetName().Name == name) return entry;
        try { return string.IsNullOrEmpty(name) ? null : Assembly.Load(new AssemblyName(name)); }
        catch (Exception exception) when (exception is FileNotFoundException or FileLoadException or BadImageFormatException) { return null; }
    }

    sealed record PublishResult(int Permissions, string[] Retired, string[] RetiredWithGrants, bool MenuSeeded, bool Changed);
}
