/*
 * Registers and maps the remote HTTP API: the MVC controllers from the assembly holding
 * SystemController, an OpenAPI v1 document, and the PelvaZoHub at /hub/v1. AddPelvaZoRemoteApi
 * must run on the service collection before MapPelvaZoRemoteApi wires the routes on the built app.
 * The OpenAPI document declares a bearer device-token scheme as a global requirement, then clears
 * it for the health path.
 */
using PelvaZo.Remote.Server.Controllers;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.OpenApi;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.OpenApi;
using PelvaZo.Remote.Server.Hub;
using System.Reflection;

namespace PelvaZo.Remote.Server;

public static class RemoteApi
{
    public static IServiceCollection AddPelvaZoRemoteApi(this IServiceCollection services)
    {
        services.AddControllers(options =>
        {
            // Added by type, so the filter is built with its constructor dependencies from the
            // container, and it applies to every controller action.
            options.Filters.Add(typeof(Internal.WriteRateLimitActionFilter));
            // The contracts' strings may be null (the controllers check them), so none is implicitly required.
            options.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true;
        }).AddApplicationPart(typeof(SystemController).Assembly);

        services.AddOpenApi("v1", options =>
        {
            // The transformer edits the generated document in place; the ??= guards cover a
            // document that has no components or security list yet.
            options.AddDocumentTransformer((document, _, _) =>
            {
                document.Info.Title = "PelvaZo Remote API";
                document.Info.Version = "v1";
                document.Components ??= new OpenApiComponents();
                document.Components.SecuritySchemes ??= new Dictionary<string, IOpenApiSecurityScheme>();
                // The indexer assignment overwrites rather than throws if the key already exists.
                document.Components.SecuritySchemes["bearerAuth"] = new OpenApiSecurityScheme
                {
                    Type = SecuritySchemeType.Http,
                    Scheme = "bearer",
                    BearerFormat = "device token"
                };
                document.Security ??= new List<OpenApiSecurityRequirement>();
                // Global requirement: every operation needs the bearer scheme unless it sets its
                // own Security.
                document.Security.Add(new OpenApiSecurityRequirement
                {
                    [new OpenApiSecuritySchemeReference("bearerAuth", document)] = []
                });

                // An empty Security list on an operation overrides the global requirement, so
                // health is documented as needing no token.
                if (document.Paths.TryGetValue("/api/v1/health", out var h))
                {
                    var operations = h.Operations;
                    if (operations != null)
                    {
                        foreach (var op in operations.Values)
                        {
                            op.Security = new List<OpenApiSecurityRequirement>();
                        }
                    }
                }

                return Task.CompletedTask;
            });
        });
        return services;
    }

    public static IEndpointRouteBuilder MapPelvaZoRemoteApi(this IEndpointRouteBuilder endpoints)
    {
        endpoints.MapControllers();
        // The OpenAPI JSON itself needs an authorized caller under the default policy.
        endpoints.MapOpenApi("/openapi/{documentName}.json").RequireAuthorization();
        endpoints.MapHub<PelvaZoHub>("/hub/v1");
        return endpoints;
    }
}
