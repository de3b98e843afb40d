/*
 * Walks an artist-name correction through its life. Suggestions group spellings that differ by
 * case or accent, and a preview lists the affected tracks. Applying it rewrites Artist and
 * AlbumArtist and saves name mappings, a later scan is corrected by those mappings, and undo
 * restores the old names. ArtistsAsync reads every track in id order as an "Artist/AlbumArtist"
 * string, so each step is compared against a single list.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Services;

namespace PelvaZo.Tests.Services;

public sealed class ArtistCorrectionServiceTests
{
    [Fact]
    public async Task A_previewed_correction_rewrites_the_spellings_saves_mappings_and_undoes()
    {
        await using var host = await ServicesHost.CreateAsync(s => s.AddSingleton<IArtistCorrectionService, ArtistCorrectionService>());
        var upper = await host.AddTrackAsync("ABBA", "Waterloo");
        var mixed = await host.AddTrackAsync("Abba", "SOS");
        var accented = await host.AddTrackAsync("Abbá", "Fernando");
        await host.AddTrackAsync("Queen", "Bicycle");
        await using (var db = await host.Db.CreateDbContextAsync())
        {
            // Gives the second track its own AlbumArtist spelling, so the group gains a fourth
            // variant that appears only in that field.
            await db.Tracks.Where(t => t.Id == mixed.Id).ExecuteUpdateAsync(u => u.SetProperty(t => t.AlbumArtist, "abba"));
        }
        var service = host.Get<IArtistCorrectionService>();

        // Groups with a single variant are ignored; the ABBA group is the one with several.
        var group = Assert.Single(await service.GetSuggestionsAsync(focusArtist: "Abba"), g => g.Variants.Count > 1);
        Assert.Equal(["ABBA", "Abba", "Abbá", "abba"], group.Variants.Select(v => v.Name));
        Assert.Equal("Abba", group.RecommendedName);
        // The preview lists all three ABBA-spelled tracks in id order, the uppercase one included,
        // and counts one album.
        var preview = await service.CreatePreviewAsync(["Abba", "Abbá", "abba"], "ABBA");
        Assert.Equal([upper.Id, mixed.Id, accented.Id], preview.Tracks.Select(t => t.TrackId));
        Assert.Equal(1, preview.AlbumCount);

        // No tag writer is registered, so the requested file writes fail and the library change stays.
        var applied = await service.ApplyPreviewAsync(preview.Token, true);
        // Although the preview lists the uppercase track, only the two tracks whose fields differ
        // from ABBA change. Both requested file writes fail.
        Assert.Equal((2, 0, 2), (applied.TracksChanged, applied.FileWritesSucceeded, applied.FileWritesFailed));
        // A preview token is good for one apply; reusing it throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.ApplyPreviewAsync(preview.Token));
        // The mixed-case track now reads ABBA/ABBA because its AlbumArtist "abba" was rewritten
        // too, while Queen is untouched.
        Assert.Equal(["ABBA/", "ABBA/ABBA", "ABBA/", "Queen/"], await ArtistsAsync(host));
        var session = Assert.Single(await service.GetHistoryAsync());
        Assert.All(session.Changes.Where(c => c.FileWriteRequested), c => Assert.Equal("Writing tags to files is not available.", c.FileError));
        // Spellings that differ only in case share the standard name's own mapping, which the list hides.
        Assert.Equal(["Abbá"], (await service.GetMappingsAsync()).Select(m => m.RawName));

        // A spelling scanned later is corrected by the saved mappings.
        await host.AddTrackAsync("Abbá", "Chiquitita");
        // Only the newly added "Abbá" track is rewritten, so the count is 1 and the last track
        // reads ABBA/.
        Assert.Equal(1, await service.ApplyCorrectionsAsync());
        Assert.Equal("ABBA/", (await ArtistsAsync(host))[^1]);

        // Undo restores the previewed tracks and removes the mappings the correction made.
        var undo = await service.UndoAsync(session.Id);
        Assert.Equal(2, undo.TracksChanged);
        // The two tracks the session changed get their former Artist and AlbumArtist back. The
        // Chiquitita track was corrected by a mapping rather than by the session, so it keeps
        // ABBA.
        Assert.Equal(["ABBA/", "Abba/abba", "Abbá/", "Queen/", "ABBA/"], await ArtistsAsync(host));
        Assert.Empty(await service.GetMappingsAsync());
    }

    /// <summary>
    /// A null AlbumArtist shows as an empty string after the slash.
    /// </summary>
    private static async Task<List<string>> ArtistsAsync(ServicesHost host)
    {
        await using var db = await host.Db.CreateDbContextAsync();
        return await db.Tracks.OrderBy(t => t.Id).Select(t => t.Artist + "/" + (t.AlbumArtist ?? "")).ToListAsync();
    }
}
