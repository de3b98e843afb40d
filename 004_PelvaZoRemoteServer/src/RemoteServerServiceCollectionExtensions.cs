using PelvaZo.Domain.Interfaces;
using PelvaZo.Remote.Server.Abstractions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using PelvaZo.Remote.Server.Internal;
using PelvaZo.Remote.Server.Transcoding;
using PelvaZo.Services.Events;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;

namespace PelvaZo.Remote.Server;

/// <summary>
/// Registrazione DI per <see cref="RemoteServerHost"/> e <see cref="RemoteServerController"/>.
/// </summary>
public static class RemoteServerServiceCollectionExtensions
{
    /// <summary>
    /// Registra <see cref="RemoteServerController"/> e dipendenze (incluso <see cref="RemoteServerHost"/> come hosted service).
    /// <para>
    /// Usa il pattern standard <c>IOptions&lt;RemoteServerOptions&gt;</c>: puoi passare un delegate
    /// <paramref name="configure"/> o, in alternativa, vincolarlo a una sezione di appsettings tramite
    /// <see cref="BindRemoteServerConfiguration"/> (tipicamente <c>configuration.GetSection("RemoteServer")</c>).
    /// </para>
    /// </summary>
    public static IServiceCollection AddPelvaZoRemoteServer(
        this IServiceCollection services,
        Action<RemoteServerOptions>? configure = null)
    {
        var optionsBuilder = services.AddOptions<RemoteServerOptions>();
        if (configure is not null)
        {
            // Without a delegate, options keep their defaults unless bound from configuration; the
            // validator still checks them.
            optionsBuilder.Configure(configure);
        }

        // Lo validator gira alla prima risoluzione delle options: se i binding sono invalidi la risoluzione fallisce.
        services.AddSingleton<IValidateOptions<RemoteServerOptions>, RemoteServerOptionsValidator>();

        // Le dipendenze che leggono le options le possono prendere per DI dal valore gia' risolto
        // (oltre che via IOptions<RemoteServerOptions>.Value).
        services.AddSingleton(static sp =>
            sp.GetRequiredService<IOptions<RemoteServerOptions>>().Value);

        services.AddSingleton<RemoteServerHost>();
        services.AddSingleton<RemoteServerController>();

        services.AddSingleton<ITokenService, TokenService>();

        // TryAdd keeps a provisioner the host registered earlier. GetService rather than
        // GetRequiredService lets CreateDefault receive null when no IConnectivityService is
        // registered.
        services.TryAddSingleton(static sp => FfmpegProvisioner.CreateDefault(
            sp.GetService<IConnectivityService>()));

        // Default event bus. Il TryAdd permette all'host di sostituirlo
        // con un'altra implementazione registrandola prima.
        services.TryAddSingleton<IDomainEventBus, InMemoryDomainEventBus>();

        // Registers the host as an IHostedService through a factory that resolves the
        // RemoteServerHost singleton, so the background service and any consumer injecting
        // RemoteServerHost share the same instance; AddHostedService<RemoteServerHost>() would
        // create a second one.
        services.AddSingleton<IHostedService>(static sp => sp.GetRequiredService<RemoteServerHost>());

        return services;
    }

    /// <summary>
    /// Collega una sezione di configurazione alle <see cref="RemoteServerOptions"/> risolte in DI.
    /// </summary>
    public static IServiceCollection BindRemoteServerConfiguration(this IServiceCollection services, IConfiguration section)
    {
        ArgumentNullException.ThrowIfNull(section);

        // Can be called before or after AddPelvaZoRemoteServer: AddOptions returns a builder
        // over the same options, and configure actions run in registration order, so whichever
        // registration comes later wins on overlapping values.
        services.AddOptions<RemoteServerOptions>().Bind(section);
        return services;
    }
}
