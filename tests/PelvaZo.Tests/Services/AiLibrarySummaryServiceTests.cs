/*
 * Checks that an artist summary is requested from the AI provider only after the user preferences
 * name one, and that later requests reuse the stored summary unless regeneration is forced. The
 * Ollama HTTP client is routed to an in-memory handler that captures every prompt the provider
 * sends. Each answer is numbered by how many prompts have arrived, so the test can tell a fresh
 * answer from a cached one.
 */
using System.Net;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Services.LibraryBrowsing;
using PelvaZo.Services.LibraryBrowsing.AiProviders;

namespace PelvaZo.Tests.Services;

public sealed class AiLibrarySummaryServiceTests
{
    [Fact]
    public async Task An_artist_summary_is_asked_of_the_configured_provider_once_and_then_reused()
    {
        var ollama = new OllamaAnswer();
        await using var host = await ServicesHost.CreateAsync(s =>
        {
            // The named client "Ollama" gets the capturing handler as its primary handler, so
            // requests sent through that client reach OllamaAnswer instead of the network.
            s.AddHttpClient("Ollama").ConfigurePrimaryHttpMessageHandler(() => ollama);
            s.AddSingleton<ILibrarySummaryProvider, OllamaLibrarySummaryProvider>();
            s.AddSingleton<IAiLibrarySummaryService, AiLibrarySummaryService>();
        });
        // Artist details with one album, Dust from 2019, whose title and year the prompt must
        // carry as "Dust (2019)".
        var artist = new ArtistDetailsDto("Grit Ridge", null, 12, 2, 0, 40,
            [new AlbumSummaryWithPlays("Dust", 2019, 6, 20)], [new TagCount("Rock", 9)], [], [], 120, null, []);
        var service = host.Get<IAiLibrarySummaryService>();

        // With no AI provider chosen nothing is asked.
        Assert.Equal(AiLibrarySummaryStatus.Unavailable, (await service.GenerateArtistSummaryAsync(artist)).Status);
        Assert.Empty(ollama.Prompts);

        // The provider choice is saved through a separate context before the next call, so the
        // service reads it from the stored preferences.
        await using (var db = await host.Db.CreateDbContextAsync())
        {
            (await db.UserPreferences.SingleAsync()).SemanticTagProvider = "ollama";
            await db.SaveChangesAsync();
        }
        var generated = await service.GenerateArtistSummaryAsync(artist);
        Assert.Equal((AiLibrarySummaryStatus.Generated, "Summary 1", "ollama", false),
            (generated.Status, generated.Summary, generated.ProviderName, generated.WasCached));
        Assert.Contains("Albums: Dust (2019)", ollama.Prompts[0]);

        // A second call without the force flag still returns "Summary 1" marked as cached, and no
        // prompt is sent; the count of 2 after the forced call below confirms this.
        var cached = await service.GenerateArtistSummaryAsync(artist);
        Assert.Equal(("Summary 1", true), (cached.Summary, cached.WasCached));
        // Forcing regeneration sends a second prompt, which the handler numbers as "Summary 2".
        // The single cache row is overwritten rather than a second row being added.
        var fresh = await service.GenerateArtistSummaryAsync(artist, forceRegenerate: true);
        Assert.Equal(("Summary 2", 2), (fresh.Summary, ollama.Prompts.Count));
        await using var check = await host.Db.CreateDbContextAsync();
        Assert.Equal("Summary 2", (await check.ArtistSummaryCacheEntries.SingleAsync()).SummaryText);
    }

    /// <summary>Answers Ollama's generate call with a numbered summary and keeps the prompts.</summary>
    private sealed class OllamaAnswer : HttpMessageHandler
    {
        public List<string> Prompts { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Reads the JSON request body and keeps its prompt field, then answers with a JSON
            // object whose response is numbered by the prompt count; the first call gets "Summary
            // 1".
            using var body = JsonDocument.Parse(await request.Content!.ReadAsStringAsync(cancellationToken));
            Prompts.Add(body.RootElement.GetProperty("prompt").GetString()!);
            return new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent(JsonSerializer.Serialize(new { response = $"Summary {Prompts.Count}" })),
            };
        }
    }
}
