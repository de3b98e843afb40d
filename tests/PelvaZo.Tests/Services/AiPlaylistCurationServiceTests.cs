/*
 * Checks when AI playlist curation runs and what it stores. With the default host no provider is
 * chosen, so the result is Disabled and the playlist's AI description stays null. With a recording
 * provider registered and the preferences set to ollama, an empty playlist gives NoTracks. Once a
 * track is linked, the provider receives the track list and top genres. Its trimmed description
 * and merged hints go into their own columns, and the user's Description is left alone.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Services.Playlists.AiProviders;

namespace PelvaZo.Tests.Services;

public class AiPlaylistCurationServiceTests
{
    [Fact]
    public async Task Without_a_configured_provider_curation_is_disabled_and_the_playlist_is_untouched()
    {
        await using var host = await ServicesHost.CreateAsync();
        // A dynamic playlist whose configuring lambda sets nothing; only its id is used.
        var playlist = await host.AddDynamicPlaylistAsync("Evening", _ => { });

        var result = await host.Get<IAiPlaylistCurationService>().GenerateAndStoreAsync(playlist.Id);

        Assert.Equal(AiPlaylistCurationStatus.Disabled, result.Status);
        await using var db = await host.Db.CreateDbContextAsync();
        Assert.Null((await db.Playlists.SingleAsync(p => p.Id == playlist.Id)).AiGeneratedDescription);
    }

    [Fact]
    public async Task The_configured_provider_sees_the_tracks_and_its_notes_are_stored_apart_from_the_description()
    {
        var provider = new RecordingProvider();
        await using var host = await ServicesHost.CreateAsync(s => s.AddSingleton<IPlaylistCurationProvider>(provider));
        await using (var db = await host.Db.CreateDbContextAsync())
        {
            // The preferences row may not exist in this host, so one with Id 1 is created before
            // the provider name is set.
            var prefs = await db.UserPreferences.FirstOrDefaultAsync();
            if (prefs is null)
                db.UserPreferences.Add(prefs = new UserPreferences { Id = 1 });
            prefs.SemanticTagProvider = "ollama";
            await db.SaveChangesAsync();
        }
        var playlist = await host.AddDynamicPlaylistAsync("Evening", _ => { });
        var service = host.Get<IAiPlaylistCurationService>();
        // This call comes before any track is linked, so it stops at NoTracks without asking the
        // provider. The later Assert.Single on the provider's requests depends on that.
        Assert.Equal(AiPlaylistCurationStatus.NoTracks, (await service.GenerateAndStoreAsync(playlist.Id)).Status);

        var track = await host.AddTrackAsync("Grit Ridge", "Low Sun", genres: ["Rock"], moods: ["Calm"]);
        await using (var db = await host.Db.CreateDbContextAsync())
        {
            db.PlaylistTracks.Add(new PlaylistTrack { PlaylistId = playlist.Id, TrackId = track.Id, Position = 0, AddedAt = DateTime.UtcNow });
            await db.SaveChangesAsync();
        }

        var result = await service.GenerateAndStoreAsync(playlist.Id);

        Assert.Equal((AiPlaylistCurationStatus.Generated, "ollama"), (result.Status, result.ProviderName));
        Assert.Equal("Low Sun", Assert.Single(provider.Requests).Tracks.Single().Title);
        Assert.Equal(new[] { "Rock" }, provider.Requests[0].TopGenres);
        await using var check = await host.Db.CreateDbContextAsync();
        var stored = await check.Playlists.SingleAsync(p => p.Id == playlist.Id);
        // The provider answered with surrounding spaces; the stored description is trimmed.
        Assert.Equal("Warm rock for late evenings.", stored.AiGeneratedDescription);
        // The provider returned "Sunset Drive" and "sunset drive", but the stored JSON array holds
        // only the first, so hints differing only in case are merged.
        Assert.Equal("[\"Sunset Drive\"]", stored.AiGeneratedCurationHintsJson);
        Assert.Null(stored.Description);
    }

    private sealed class RecordingProvider : IPlaylistCurationProvider
    {
        public List<AiPlaylistCurationRequest> Requests { get; } = [];
        public string ProviderName => "ollama";

        public Task<PlaylistCurationProviderResult> GenerateAsync(AiPlaylistCurationRequest request, CancellationToken cancellationToken = default)
        {
            Requests.Add(request);
            // Answers with a padded description and two hints that differ only in case, so that
            // trimming and merging in the service are exercised.
            return Task.FromResult(new PlaylistCurationProviderResult(
                ProviderName, PlaylistCurationProviderStatus.Success, " Warm rock for late evenings. ", ["Sunset Drive", "sunset drive"]));
        }
    }
}
