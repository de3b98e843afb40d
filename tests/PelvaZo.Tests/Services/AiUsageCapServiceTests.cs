/*
 * Checks per-provider usage caps. ollama gets a call cap of 2 counted over a daily period, gemini
 * a daily token cap of 1000, and anthropic no cap at all. Calls and their token counts are
 * recorded, then the cap checks and usage figures are read back per provider.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Services;

namespace PelvaZo.Tests.Services;

public sealed class AiUsageCapServiceTests
{
    [Fact]
    public async Task Calls_past_a_providers_period_or_daily_token_cap_are_refused_and_other_providers_stay_allowed()
    {
        await using var host = await ServicesHost.CreateAsync(s => s.AddSingleton<IAiUsageCapService, AiUsageCapService>());
        await using (var db = await host.Db.CreateDbContextAsync())
        {
            var prefs = await db.UserPreferences.SingleAsync();
            (prefs.AiMonthlyCallCapOllama, prefs.AiCallCapPeriodOllama) = (2, "daily");
            prefs.AiDailyTokenCapGeminiApi = 1000;
            await db.SaveChangesAsync();
        }
        var caps = host.Get<IAiUsageCapService>();

        await caps.RecordCallAsync("ollama", "metadata-suggestion", 10);
        Assert.Equal(CapCheckResult.Allowed, await caps.CheckCapAsync("ollama"));
        // Recorded without a token count; it still counts as a call, so ollama reaches its cap of
        // 2 and the usage reads (2, 2, "daily").
        await caps.RecordCallAsync("ollama", "playlist-curation");
        Assert.Equal(CapCheckResult.PeriodCapExhausted, await caps.CheckCapAsync("ollama"));
        Assert.Equal((2, 2, "daily"), await caps.GetUsageAsync("ollama"));

        // 999 tokens leave gemini under its 1000 cap. One more token brings it to exactly 1000,
        // which already counts as exhausted.
        await caps.RecordCallAsync("gemini", "library-summary", 999);
        Assert.True(await caps.IsAllowedAsync("gemini"));
        await caps.RecordCallAsync("gemini", "library-summary", 1);
        Assert.Equal(CapCheckResult.TpdCapExhausted, await caps.CheckCapAsync("gemini"));
        Assert.Equal((1000, 1000), await caps.GetTokenUsageAsync("gemini"));

        // A provider with no cap configured is allowed and has no next reset time.
        Assert.Equal(CapCheckResult.Allowed, await caps.CheckCapAsync("anthropic"));
        Assert.Null(await caps.GetNextResetUtcAsync("anthropic"));
    }
}
