/*
 * Sends a playlist request, built into a prompt, through the shared Gemini CLI process host. The
 * model comes from the stored user-preferences row with the lowest Id. A non-zero exit code
 * becomes a Failed result, output the prompt builder cannot parse becomes NoInterpretation, and
 * parsed output becomes Success. Other exceptions are logged and returned as Failed, while
 * cancellation propagates to the caller.
 */
using System.Text.Json;
using PelvaZo.Data;
using PelvaZo.Domain.Models;
using PelvaZo.Services.Playlists;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace PelvaZo.Services.Playlists.AiProviders;

public sealed class GeminiCliPromptToPlaylistProvider : IPromptToPlaylistProvider
{
    private readonly IDbContextFactory<PelvaZoDbContext> _contextFactory;
    private readonly GeminiCliProcessHost _processHost;
    private readonly ILogger<GeminiCliPromptToPlaylistProvider> _logger;

    public string ProviderName => "gemini-cli";

    public GeminiCliPromptToPlaylistProvider(
        IDbContextFactory<PelvaZoDbContext> contextFactory,
        GeminiCliProcessHost processHost,
        ILogger<GeminiCliPromptToPlaylistProvider> logger)
    {
        _contextFactory = contextFactory;
        _processHost = processHost;
        _logger = logger;
    }

    /// <summary>
    /// Reads through a short-lived, untracked context. With no preferences row or no model set it
    /// returns an empty string rather than null, and that string goes to the process host
    /// unchanged.
    /// </summary>
    private async Task<string> GetModelAsync(CancellationToken ct)
    {
        await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
        var prefs = await ctx.UserPreferences.AsNoTracking().OrderBy(p => p.Id).FirstOrDefaultAsync(ct);
        return prefs?.GeminiCliModel ?? string.Empty;
    }

    public async Task<PromptToPlaylistProviderResult> InterpretAsync(AiPromptToPlaylistRequest request,
        CancellationToken cancellationToken = default)
    {
        // The lookup sits outside the try block, so a database error here propagates to the caller
        // instead of becoming a Failed result.
        var model = await GetModelAsync(cancellationToken);

        try
        {
            var response = await _processHost.SendAsync(
                PromptToPlaylistPromptBuilder.Build(request, strictOutput: false),
                model: model,
                systemPrompt: null,
                cancellationToken);

            // The exit code is checked before any parsing, so a non-zero exit counts as a failure
            // even when the process printed output. The error text is only logged, and the caller
            // gets a fixed message.
            if (response.ExitCode != 0)
            {
                _logger.LogWarning("gemini CLI exited with code {Code}: {Error}", response.ExitCode, response.Error);
                return new PromptToPlaylistProviderResult(ProviderName, PromptToPlaylistProviderStatus.Failed, null,
                    "Gemini CLI failed to interpret the prompt.");
            }

            // A null from Parse means the output held no usable interpretation.
            var result = PromptToPlaylistPromptBuilder.Parse(response.Output);
            return result is null
                ? new PromptToPlaylistProviderResult(ProviderName, PromptToPlaylistProviderStatus.NoInterpretation, null,
                    "Gemini CLI returned an invalid response.")
                : new PromptToPlaylistProviderResult(ProviderName, PromptToPlaylistProviderStatus.Success, result);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The filter lets OperationCanceledException escape so cancellation is not reported as
            // Failed. Any other exception's message is returned to the caller as it stands.
            _logger.LogWarning(ex, "Gemini CLI prompt-to-playlist failed");
            return new PromptToPlaylistProviderResult(ProviderName, PromptToPlaylistProviderStatus.Failed, null, ex.Message);
        }
    }
}
