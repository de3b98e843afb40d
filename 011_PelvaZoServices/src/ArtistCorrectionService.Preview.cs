/*
 * Lists stored artist mappings with usage counts, and builds correction previews that are cached
 * under a token for a later step. CreatePreviewAsync validates its input and waits on _gate. It
 * then snapshots the current mappings, plans the mappings after the change, captures the affected
 * tracks and stores all of these in _previews.
 */
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Text;
using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using Microsoft.EntityFrameworkCore;

namespace PelvaZo.Services;

public sealed partial class ArtistCorrectionService : IArtistCorrectionService
{
	public async Task<IReadOnlyList<ArtistCorrectionMapping>> GetMappingsAsync(CancellationToken ct = default)
	{
		EnsureLocal();
		await using PelvaZoDbContext db = await _contextFactory.CreateDbContextAsync(ct);
		List<TagNormalizationMapping> mappings = await LoadMappingsAsync(db, ct);
		var names = await db.Tracks.AsNoTracking().Select(x => new { x.Artist, x.AlbumArtist }).ToListAsync(ct);
		// Identity mappings, where raw equals canonical under ordinal comparison, are skipped.
		// Each count is of tracks whose artist or album artist exactly equals the raw value, so a
		// track matching both fields counts once.
		return mappings.Where(x => !string.Equals(x.RawValue, x.CanonicalValue, StringComparison.Ordinal)).Select(x =>
			new ArtistCorrectionMapping(x.Id, x.RawValue, x.CanonicalValue, names.Count(n => n.Artist == x.RawValue || n.AlbumArtist == x.RawValue))).ToArray();
	}

	public async Task<IReadOnlyList<ArtistNameSuggestion>> GetArtistSuggestionsAsync(string? focusArtist = null, CancellationToken ct = default)
	{
		// The same suggestions as GetSuggestionsAsync, which also counts album-artist uses.
		return await GetSuggestionsAsync(ct, focusArtist);
	}

	public async Task<ArtistCorrectionPreview> CreatePreviewAsync(IReadOnlyCollection<string> variants, string canonicalName, CancellationToken ct = default)
	{
		EnsureLocal();
		if (variants.Count == 0 || variants.Any(string.IsNullOrWhiteSpace)) throw new ArgumentException("Select at least one artist variant.");
		// The 500-character limit is checked after trimming, so surrounding spaces don't count.
		if (string.IsNullOrWhiteSpace(canonicalName) || canonicalName.Trim().Length > 500) throw new ArgumentException("Enter an artist name of up to 500 characters.");
		string canonical = canonicalName.Trim().Normalize(NormalizationForm.FormC);
		// Duplicates are removed ordinally, so "Abba" and "ABBA" stay as separate variants.
		string[] raw = variants.Distinct(StringComparer.Ordinal).ToArray();
		await _gate.WaitAsync(ct);
		try
		{
			await using PelvaZoDbContext db = await _contextFactory.CreateDbContextAsync(ct);
			MappingSnapshot[] before = Snapshot(await LoadMappingsAsync(db, ct));
			MappingSnapshot[] after = PlanMappings(before, raw, canonical);
		ArtistCorrectionTrackPreview[] tracks = await CaptureTracksAsync(db, raw, canonical, ct);
			// The count is of distinct albums, not of tracks. Five tracks on two albums give 2.
			var result = new ArtistCorrectionPreview(Guid.NewGuid(), canonical, Array.AsReadOnly(tracks), tracks.Select(x => x.Album).Distinct().Count());
			// ToArray copies the expired keys first, so the dictionary isn't changed while it is
			// being enumerated.
			foreach (Guid old in _previews.Where(x => x.Value.ExpiresAtUtc <= _clock.GetUtcNow().UtcDateTime).Select(x => x.Key).ToArray()) _previews.Remove(old);
			// When eight or more live previews remain, the one expiring soonest is dropped. Adding
			// the new preview then leaves at most eight.
			if (_previews.Count >= 8)
			{
				KeyValuePair<Guid, PreviewSnapshot> first = _previews.OrderBy(x => x.Value.ExpiresAtUtc).First();
				_previews.Remove(first.Key);
			}
			_previews[result.Token] = new PreviewSnapshot(result, raw, before, after, _clock.GetUtcNow().UtcDateTime);
			return result;
		}
		finally
		{
			// The gate is released here even when loading, planning or capturing throws.
			_gate.Release();
		}
	}
}
