/*
 * Checks the services that write tags into real MP3 files, plus the tag writer's guard against
 * files changed since they were read. Results are read back with the same TagLibMetadataExtractor
 * the library scan uses. Each test registers TagWritingService and the service that calls it.
 * Tracks come from TaggedTrackAsync so that a file exists at each track path, and the test
 * compares file tags or database rows after the call.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Hosting;
using PelvaZo.Services;
using PelvaZo.Services.Library;
using PelvaZo.Services.MetadataEnrichment;
using PelvaZo.Tests.RemoteServer.Library;

namespace PelvaZo.Tests.Services;

/// <summary>
/// Tag writes into MP3 files made with ffmpeg, read back as the library scan reads them.
/// </summary>
public sealed class TagWritingServiceTests
{
    [Fact]
    public async Task An_approved_enrichment_written_to_file_puts_the_library_values_into_its_tags()
    {
        await using var host = await ServicesHost.CreateAsync(s => s
            .AddSingleton<ITagWritingService, TagWritingService>()
            .AddSingleton<IMetadataEnrichmentService, MetadataEnrichmentService>());
        var track = await TaggedTrackAsync(host, "Ann; Bob", "Duet");
        var enrichment = new TrackMetadataEnrichment
        {
            TrackId = track.Id, Source = "theaudiodb", FetchedAt = DateTime.UtcNow,
            ProposedData = JsonSerializer.Serialize(new EnrichmentResult("theaudiodb", Bpm: 128,
                Genres: [new EnrichedGenre("Jazz", true, 70)]), JsonSerializerOptions.Web),
        };
        await using (var db = await host.Db.CreateDbContextAsync())
        {
            var row = await db.Tracks.SingleAsync(t => t.Id == track.Id);
            (row.Album, row.AlbumArtist, row.Year, row.TrackNumber, row.ReplayGainTrackGain) = ("Pairs", "Ann", 1999, 4, -6.5f);
            db.TrackMetadataEnrichments.Add(enrichment);
            await db.SaveChangesAsync();
        }

        await host.Get<IMetadataEnrichmentService>().ApplyApprovedEnrichmentAsync(enrichment.Id, writeToFile: true);

        var tags = new TagLibMetadataExtractor().Extract(track.FilePath);
        // The title and the semicolon-joined artist survive unchanged. The album fields, year and
        // track number come from the row, and BPM 128 comes from the approved enrichment.
        Assert.Equal(("Duet", "Ann; Bob", "Pairs", "Ann", 1999, 4, 128), (tags.Title, tags.Artist, tags.Album, tags.AlbumArtist, tags.Year, tags.TrackNumber, tags.Bpm));
        Assert.Equal(["Jazz"], tags.Genres);
        Assert.Equal(-6.5f, tags.ReplayGainTrackGain);
    }

    [Fact]
    public async Task An_artist_correction_writes_the_files_and_its_undo_restores_them()
    {
        await using var host = await ServicesHost.CreateAsync(s => s
            .AddSingleton<ITagWritingService, TagWritingService>()
            .AddSingleton<IArtistCorrectionService, ArtistCorrectionService>());
        var right = await TaggedTrackAsync(host, "ABBA", "Waterloo");
        var wrong = await TaggedTrackAsync(host, "Abba", "SOS");
        var service = host.Get<IArtistCorrectionService>();

        var preview = await service.CreatePreviewAsync(["Abba"], "ABBA");
        // Apply takes the token the preview returned. Only the track whose artist differs in case
        // from the target is changed, so one file write succeeds and none fail.
        var applied = await service.ApplyPreviewAsync(preview.Token, true);

        Assert.Equal((1, 1, 0), (applied.TracksChanged, applied.FileWritesSucceeded, applied.FileWritesFailed));
        Assert.Equal("ABBA", new TagLibMetadataExtractor().Extract(wrong.FilePath).Artist);
        await service.UndoAsync(applied.SessionId, restoreFileTags: true);
        // After undo, the untouched track keeps its casing and the corrected one has its original
        // casing back.
        Assert.Equal(["ABBA", "Abba"], new[] { right, wrong }.Select(t => new TagLibMetadataExtractor().Extract(t.FilePath).Artist));
    }

    [Fact]
    public async Task An_artist_write_is_declined_when_the_file_changed_since_its_tags_were_read()
    {
        await using var host = await ServicesHost.CreateAsync(s => s.AddSingleton<ITagWritingService, TagWritingService>());
        var track = await TaggedTrackAsync(host, "Abba", "SOS");
        var writer = host.Get<ITagWritingService>();
        // The file path and values read here are passed back to the write as the state the file is
        // expected to still have.
        var read = await writer.ReadArtistTagsAsync(track.Id);
        Assert.Equal(["Abba"], read.Values.Artists);

        using (var file = TagLib.File.Create(track.FilePath))
        {
            // The artist is changed outside the service, so the file no longer matches what was
            // read.
            file.Tag.Performers = ["Someone Else"];
            file.Save();
        }
        var result = await writer.WriteArtistTagsAsync(track.Id, read.FilePath, read.Values, new(["ABBA"], []), true, false);

        Assert.False(result.Success);
        // The write is declined and the outside change stays in the file.
        Assert.Equal("Someone Else", new TagLibMetadataExtractor().Extract(track.FilePath).Artist);
        Assert.False((await writer.WriteArtistTagsAsync(track.Id, read.FilePath + ".old", read.Values, new(["ABBA"], []), true, false)).Success);
    }

    [Fact]
    public async Task A_track_edit_saves_the_library_row_and_with_writeToFile_the_file_tags()
    {
        await using var host = await ServicesHost.CreateAsync(s => s
            .AddSingleton<ITagWritingService, TagWritingService>()
            .AddSingleton<ITrackEditService, TrackEditService>());
        var track = await TaggedTrackAsync(host, "Ann", "Draft");

        var result = await host.Get<ITrackEditService>().UpdateTrackAsync(track.Id,
            new TrackEditDto(Title: "Final", Year: 2001, Genres: "Jazz, Blues, jazz"), writeToFile: true);
        Assert.True(result.Success, result.ErrorMessage);
        // ClearInt clears the year on the row only: with writeToFile false the file keeps 2001,
        // which the tag check below confirms.
        await host.Get<ITrackEditService>().UpdateTrackAsync(track.Id, new TrackEditDto(Year: TrackEditDto.ClearInt), writeToFile: false);

        await using var db = await host.Db.CreateDbContextAsync();
        var row = await db.Tracks.Include(t => t.Genres).SingleAsync(t => t.Id == track.Id);
        Assert.Equal(("Final", "Ann", (int?)null), (row.Title, row.Artist, row.Year));
        Assert.Equal(["Jazz", "Blues"], row.Genres.OrderByDescending(g => g.IsPrimary).Select(g => g.Genre));
        var tags = new TagLibMetadataExtractor().Extract(track.FilePath);
        Assert.Equal(("Final", 2001), (tags.Title, tags.Year));
        Assert.Equal(["Jazz", "Blues"], tags.Genres);
    }

    /// <summary>A library track with an MP3 file at its path, tagged with its artist and title.</summary>
    private static async Task<Track> TaggedTrackAsync(ServicesHost host, string artist, string title)
    {
        var track = await host.AddTrackAsync(artist, title);
        // ffmpeg renders a short sine tone into an MP3 at the track's path and tags it with the
        // given artist and title, so TagLib has a real file to open.
        TestLibrary.Run("ffmpeg", "-v", "error", "-f", "lavfi", "-i", "sine=frequency=440:duration=0.3",
            "-metadata", $"artist={artist}", "-metadata", $"title={title}", track.FilePath);
        return track;
    }
}
