/*
 * Builds a container from the hosting extension methods over a temporary storage profile and
 * resolves every closed service type they register. Each failure is recorded with its message, so
 * one run reports every broken registration. The registrations are copied into a second collection
 * that adds logging, which supplies the loggers they depend on without putting logging's own
 * registrations under test.
 */
using Microsoft.Extensions.DependencyInjection;
using PelvaZo.Domain.Models;
using PelvaZo.Hosting;

namespace PelvaZo.Tests.Hosting;

public sealed class HostingRegistrationTests : IDisposable
{
    private readonly DirectoryInfo _root = Directory.CreateTempSubdirectory("pelvazo-hosting-");

    [Fact]
    public async Task Every_service_the_hosting_registrations_add_resolves()
    {
        var profile = new AppStorageProfile("Test", _root.FullName, _root.FullName, string.Empty);
        var hosting = new ServiceCollection()
            .AddPelvaZoStorage(profile)
            .AddPelvaZoCredentialStorage()
            .AddDesktopBackgroundTasks()
            .AddPlaylistExportWriter()
            .AddFavoritesExportInfrastructure()
            .AddDesktopLibraryServices();
        var services = new ServiceCollection().AddLogging();
        // Only the hosting collection is enumerated below, so the logging registrations are used
        // but not checked themselves.
        foreach (var descriptor in hosting) services.Add(descriptor);

        await using var provider = services.BuildServiceProvider();

        var failures = new List<string>();
        // Open generic registrations (ILogger<>, IOptions<> that AddHttpClient brings) resolve only
        // when closed, by the services that use them.
        foreach (var type in hosting.Select(d => d.ServiceType).Where(t => !t.IsGenericTypeDefinition).Distinct())
        {
            try { provider.GetRequiredService(type); }
            catch (Exception ex) { failures.Add($"{type.Name}: {ex.Message}"); }
        }
        // Writing the failures to the output shows them one per line alongside the assertion.
        Console.WriteLine(string.Join("\n", failures));
        Assert.Empty(failures);
    }

    public void Dispose() => _root.Delete(recursive: true);
}
