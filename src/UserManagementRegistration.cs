/*
 * Extension methods that wire the User Management integration into an ASP.NET Core app. Read
 * validates the configuration section when registration runs, throwing when System, Authority or
 * ServiceUrl is invalid, while the same section is also bound to options for runtime.
 * AddUserManagement registers the named HTTP clients, the singletons, the capability handler and,
 * only when publisher credentials are enabled, the catalog publisher. AddUserManagementJwtBearer
 * validates tokens from the authority for the system's audience. The other methods install an
 * authorization policy, a token-forwarding handler and the access middleware.
 */
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;

namespace Cyrodor.UserManagement.AspNetCore;

public static class UserManagementRegistration
{
    public static IServiceCollection AddUserManagement(this IServiceCollection services, IConfiguration section)
    {
        var settings = Read(section);
        // Options are bound here for runtime use; the settings from Read serve only decisions made
        // during registration, such as the base address and whether the publisher is added.
        services.Configure<UserManagementOptions>(section);
        services.AddMemoryCache();
        // TryAdd keeps any TimeProvider registered before this call.
        services.TryAddSingleton(TimeProvider.System);
        services.AddHttpClient(UserManagementAccessClient.HttpClientName, client =>
        {
            // The single trailing slash makes relative paths such as api/systems/... append to the
            // base address instead of replacing its last segment.
            client.BaseAddress = new(settings.ServiceUrl.TrimEnd('/') + "/");
            // When this 5-second timeout expires, HttpClient throws TaskCanceledException, which
            // the access client turns into Unavailable.
            client.Timeout = TimeSpan.FromSeconds(5);
        }).ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false
        });
        services.AddHttpClient(CatalogPublisher.TokenClientName,
            client => client.Timeout = TimeSpan.FromSeconds(10));
        services.AddHttpClient(UserManagementTokenExchange.HttpClientName,
            client => client.Timeout = TimeSpan.FromSeconds(10));
        services.TryAddSingleton<UserManagementTokenExchange>();
        services.TryAddSingleton<UserManagementAccessClient>();
        services.TryAddSingleton<UserManagementDirectory>();
        // TryAddEnumerable adds this handler only once, even if AddUserManagement is called more
        // than once.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IAuthorizationHandler, CapabilityHandler>());
        if (settings.Publisher.Enabled)
            services.AddHostedService<CatalogPublisher>();
        return services;
    }

    public static AuthenticationBuilder AddUserManagementJwtBearer(this AuthenticationBuilder builder,
        IConfiguration section, Action<JwtBearerOptions>? configure = null, string scheme = JwtBearerDefaults.AuthenticationScheme)
    {
        var settings = Read(section);
        var authority = settings.Authority.TrimEnd('/');
        return builder.AddJwtBearer(scheme, options =>
        {
            options.Authority = authority;
            // HTTPS metadata is required only when the authority is https; Read accepts http only
            // for loopback hosts.
            options.RequireHttpsMetadata = authority.StartsWith("https:", StringComparison.Ordinal);
            options.Audience = settings.System;
            // Leaving inbound claims unmapped keeps names such as sub and groups as they appear in
            // the token, which is how the access client's cache key looks them up.
            options.MapInboundClaims = false;
            options.SaveToken = true;
            // The issuer must equal the trimmed authority exactly and the audience must be the
            // system key; only signed RS256 tokens carrying an expiry are accepted, with 30
            // seconds of clock tolerance.
            options.TokenValidationParameters = new()
            {
                ValidateIssuer = true,
                ValidIssuer = authority,
                ValidateAudience = true,
                ValidAudience = settings.System,
                ValidateLifetime = true,
                RequireExpirationTime = true,
                ClockSkew = TimeSpan.FromSeconds(30),
                ValidateIssuerSigningKey = true,
                RequireSignedTokens = true,
                ValidAlgorithms = ["RS256"]
            };
            // The caller's callback runs last, so it can override any of the values above.
            configure?.Invoke(options);
        });
    }

    /// <summary>Authenticated requests may proceed; permission attributes decide the requirements.</summary>
    public static AuthorizationBuilder RequireCapabilityByConvention(this AuthorizationBuilder builder)
    {
        var policy = new AuthorizationPolicyBuilder()
            .RequireAuthenticatedUser()
            .AddRequirements(new ConventionCapabilityRequirement())
            .Build();
        // Using one policy as both default and fallback means endpoints without any authorize
        // attribute still need an authenticated user and must pass the convention requirement.
        return builder
            .SetDefaultPolicy(policy)
            .SetFallbackPolicy(policy);
    }

    /// <summary>Copies the current request's bearer token into outgoing calls to that downstream service.</summary>
    public static IHttpClientBuilder ForwardUserManagementToken(this IHttpClientBuilder builder)
    {
        builder.Services.AddHttpContextAccessor();
        builder.Services.TryAddTransient<UserManagementTokenForwardingHandler>();
        return builder.AddHttpMessageHandler<UserManagementTokenForwardingHandler>();
    }

    public static IApplicationBuilder UseUserManagementAccess(this IApplicationBuilder app)
        => app.UseMiddleware<UserManagementAccessMiddleware>();

    static UserManagementOptions Read(IConfiguration section)
    {
        var settings = section.Get<UserManagementOptions>() ?? new UserManagementOptions();
        // System must start with a lowercase letter and hold only lowercase letters, digits and
        // hyphens; a null value is tested as empty and fails.
        if (!Regex.IsMatch(settings.System ?? "", "^[a-z][a-z0-9-]*$"))
            throw new InvalidOperationException($"{(section as IConfigurationSection)?.Path ?? "UserManagement"}: configure System with the User Management system key.");
        RequireEndpoint(settings.Authority, nameof(settings.Authority));
        RequireEndpoint(settings.ServiceUrl, nameof(settings.ServiceUrl));
        return settings;
    }

    static void RequireEndpoint(string? value, string name)
    {
        // Rejects relative URLs, embedded user info, query strings and fragments; http passes only
        // when the host is loopback, such as localhost or 127.0.0.1.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
            uri.UserInfo.Length > 0 || uri.Query.Length > 0 || uri.Fragment.Length > 0 ||
            (uri.Scheme != Uri.UriSchemeHttps && (uri.Scheme != Uri.UriSchemeHttp || !uri.IsLoopback)))
            throw new InvalidOperationException($"User Management {name} must be an HTTPS URL (HTTP is accepted only on loopback).");
    }
}
