/*
 * Reads one AI provider's caps from the UserPreferences row with the lowest Id and measures them
 * against the AiUsageLogs rows recorded for that provider key. CheckCapAsync returns the first cap
 * that is reached, RecordCallAsync adds one log row stamped with the current UTC time, and the
 * remaining methods report counts, limits and reset times. Each public method creates its own
 * context and disposes it before returning. Time comes from the given clock, or the system clock
 * when none is given.
 */
using Microsoft.EntityFrameworkCore;
using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;

namespace PelvaZo.Services;

/// <summary>
/// The AI providers' caps as the user preferences set them (0 = none): calls per period
/// ("daily", "weekly", else monthly), requests per minute and tokens per day, counted over the
/// calls recorded in AiUsageLogs. Periods and days are UTC.
/// </summary>
public sealed class AiUsageCapService(IDbContextFactory<PelvaZoDbContext> db, TimeProvider? clock = null) : IAiUsageCapService
{
    private readonly TimeProvider _clock = clock ?? TimeProvider.System;

    /// <summary>
    /// Calls holds the column named monthly, yet it is the cap for whatever period the Period
    /// column names.
    /// </summary>
    private sealed record Caps(int Calls, string Period, int Rpm, int TokensPerDay);

    /// <summary>The preference columns of each provider key; an unknown key has no caps.</summary>
    private static Caps For(UserPreferences? p, string providerKey) => p is null ? new(0, "monthly", 0, 0) : providerKey switch
    {
        "anthropic" => new(p.AiMonthlyCallCapAnthropicApi, p.AiCallCapPeriodAnthropicApi, p.AiRpmCapAnthropicApi, p.AiDailyTokenCapAnthropicApi),
        "anthropic-cli" => new(p.AiMonthlyCallCapAnthropicCli, p.AiCallCapPeriodAnthropicCli, p.AiRpmCapAnthropicCli, p.AiDailyTokenCapAnthropicCli),
        "copilot-cli" => new(p.AiMonthlyCallCapCopilotCli, p.AiCallCapPeriodCopilotCli, p.AiRpmCapCopilotCli, p.AiDailyTokenCapCopilotCli),
        "ollama" => new(p.AiMonthlyCallCapOllama, p.AiCallCapPeriodOllama, p.AiRpmCapOllama, p.AiDailyTokenCapOllama),
        "gemini" => new(p.AiMonthlyCallCapGeminiApi, p.AiCallCapPeriodGeminiApi, p.AiRpmCapGeminiApi, p.AiDailyTokenCapGeminiApi),
        "gemini-cli" => new(p.AiMonthlyCallCapGeminiCli, p.AiCallCapPeriodGeminiCli, p.AiRpmCapGeminiCli, p.AiDailyTokenCapGeminiCli),
        "openai-compatible" => new(p.AiMonthlyCallCapOpenAiCompatible, p.AiCallCapPeriodOpenAiCompatible, p.AiRpmCapOpenAiCompatible, p.AiDailyTokenCapOpenAiCompatible),
        _ => new(0, "monthly", 0, 0),
    };

    private DateTime Now => _clock.GetUtcNow().UtcDateTime;

    /// <summary>
    /// Weeks start on Monday: ((int)DayOfWeek + 6) % 7 is the days since Monday, so a Sunday gives
    /// 6 (start six days back, end the next midnight) and a Wednesday gives 2 (start two days back,
    /// end five days ahead). Names are matched case-insensitively and any other name gives the
    /// calendar month.
    /// </summary>
    private static (DateTime Start, DateTime End) Period(string period, DateTime now) => period.ToLowerInvariant() switch
    {
        "daily" => (now.Date, now.Date.AddDays(1)),
        "weekly" => (now.Date.AddDays(-(((int)now.DayOfWeek + 6) % 7)), now.Date.AddDays(7 - (((int)now.DayOfWeek + 6) % 7))),
        _ => (new DateTime(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Utc), new DateTime(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Utc).AddMonths(1)),
    };

    /// <summary>
    /// The returned context is not disposed here; each caller owns it and disposes it. With no
    /// preferences row every cap is 0, so nothing is limited.
    /// </summary>
    private async Task<(PelvaZoDbContext Context, Caps Caps)> OpenAsync(string providerKey, CancellationToken ct)
    {
        var context = await db.CreateDbContextAsync(ct);
        var prefs = await context.UserPreferences.AsNoTracking().OrderBy(p => p.Id).FirstOrDefaultAsync(ct);
        return (context, For(prefs, providerKey));
    }

    /// <summary>
    /// Rows are counted from since onward with no upper bound, so a window ending at its period end
    /// reads up to now.
    /// </summary>
    private static Task<int> CallsSinceAsync(PelvaZoDbContext context, string providerKey, DateTime since, CancellationToken ct) =>
        context.AiUsageLogs.CountAsync(l => l.Provider == providerKey && l.CalledAt >= since, ct);

    /// <summary>
    /// Rows without a token count add zero.
    /// </summary>
    private static Task<int> TokensSinceAsync(PelvaZoDbContext context, string providerKey, DateTime since, CancellationToken ct) =>
        context.AiUsageLogs.Where(l => l.Provider == providerKey && l.CalledAt >= since).SumAsync(l => l.TokensUsed ?? 0, ct);

    /// <summary>The period's call cap is checked first, then the minute's, then the day's tokens.</summary>
    public async Task<CapCheckResult> CheckCapAsync(string providerKey, CancellationToken ct = default)
    {
        var (context, caps) = await OpenAsync(providerKey, ct);
        await using var _ = context;
        var now = Now;
        // The comparison is >=, so a cap of 10 with 10 recorded calls refuses the 11th.
        if (caps.Calls > 0 && await CallsSinceAsync(context, providerKey, Period(caps.Period, now).Start, ct) >= caps.Calls)
            return CapCheckResult.PeriodCapExhausted;
        // The minute is a sliding 60 seconds back from now, not the calendar minute.
        if (caps.Rpm > 0 && await CallsSinceAsync(context, providerKey, now.AddMinutes(-1), ct) >= caps.Rpm)
            return CapCheckResult.RpmCapExhausted;
        // Tokens are summed from UTC midnight of the current day.
        if (caps.TokensPerDay > 0 && await TokensSinceAsync(context, providerKey, now.Date, ct) >= caps.TokensPerDay)
            return CapCheckResult.TpdCapExhausted;
        return CapCheckResult.Allowed;
    }

    /// <summary>
    /// Any exhausted cap yields false.
    /// </summary>
    public async Task<bool> IsAllowedAsync(string providerKey, CancellationToken ct = default) =>
        await CheckCapAsync(providerKey, ct) == CapCheckResult.Allowed;

    public async Task RecordCallAsync(string providerKey, string feature, int? tokensUsed = null, CancellationToken ct = default)
    {
        await using var context = await db.CreateDbContextAsync(ct);
        // CalledAt comes from the same clock the checks use, so recorded calls fall inside the UTC
        // windows.
        context.AiUsageLogs.Add(new AiUsageLog { Provider = providerKey, Feature = feature, TokensUsed = tokensUsed, CalledAt = Now });
        await context.SaveChangesAsync(ct);
    }

    /// <summary>Calls in the current period, the period's cap, and the period's name as the summary.</summary>
    public async Task<(int Calls, int Limit, string Summary)> GetUsageAsync(string providerKey, CancellationToken ct = default)
    {
        var (context, caps) = await OpenAsync(providerKey, ct);
        await using var _ = context;
        // A Limit of 0 means the period has no call cap.
        return (await CallsSinceAsync(context, providerKey, Period(caps.Period, Now).Start, ct), caps.Calls, caps.Period);
    }

    /// <summary>The end of the call cap's period, else of the token cap's day; null without caps.</summary>
    public async Task<DateTime?> GetNextResetUtcAsync(string providerKey, CancellationToken ct = default)
    {
        var (context, caps) = await OpenAsync(providerKey, ct);
        await using var _ = context;
        // With a weekly call cap on a Wednesday this is next Monday's midnight; with only a token
        // cap it is the next UTC midnight.
        return caps.Calls > 0 ? Period(caps.Period, Now).End : caps.TokensPerDay > 0 ? Now.Date.AddDays(1) : null;
    }

    public async Task<(int TokensToday, int TokensPerDayEstimate)> GetTokenUsageAsync(string providerKey, CancellationToken ct = default)
    {
        var (context, caps) = await OpenAsync(providerKey, ct);
        await using var _ = context;
        // The second value is the configured daily token cap, 0 when none.
        return (await TokensSinceAsync(context, providerKey, Now.Date, ct), caps.TokensPerDay);
    }

    public async Task<(int CallsThisMonth, int EstimatedTokensThisMonth)> GetMonthlyUsageAsync(string providerKey, CancellationToken ct = default)
    {
        await using var context = await db.CreateDbContextAsync(ct);
        // Always the calendar month, whatever period the call cap uses, and the token figure is
        // the sum of recorded counts.
        var start = Period("monthly", Now).Start;
        return (await CallsSinceAsync(context, providerKey, start, ct), await TokensSinceAsync(context, providerKey, start, ct));
    }
}
