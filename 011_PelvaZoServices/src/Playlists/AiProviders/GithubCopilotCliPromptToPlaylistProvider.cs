/*
 * Interprets a playlist prompt by starting the copilot command-line tool as a child process
 * through CloudCliProcessRunner, passing the built prompt as an argument. An optional model is
 * read from the user-preferences row with the lowest Id and passed as a flag only when set. A
 * non-zero exit code becomes Failed, unparseable output becomes NoInterpretation, and parsed
 * output becomes Success. Other exceptions are logged and returned as Failed, and cancellation
 * propagates.
 */
using System.Diagnostics;
using PelvaZo.Data;
using PelvaZo.Domain.Models;
using PelvaZo.Services.Playlists;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace PelvaZo.Services.Playlists.AiProviders;

public sealed class GithubCopilotCliPromptToPlaylistProvider : IPromptToPlaylistProvider
{
    private readonly CloudCliProcessRunner _processRunner;
    private readonly IDbContextFactory<PelvaZoDbContext> _contextFactory;
    private readonly ILogger<GithubCopilotCliPromptToPlaylistProvider> _logger;

    public string ProviderName => "copilot-cli";

    public GithubCopilotCliPromptToPlaylistProvider(
        IDbContextFactory<PelvaZoDbContext> contextFactory,
        ILogger<GithubCopilotCliPromptToPlaylistProvider> logger,
        CloudCliProcessRunner processRunner)
    {
        _contextFactory = contextFactory;
        _logger = logger;
        _processRunner = processRunner;
    }

    public async Task<PromptToPlaylistProviderResult> InterpretAsync(AiPromptToPlaylistRequest request, CancellationToken cancellationToken = default)
    {
        // The lookup runs before the try block, so a database error propagates rather than
        // becoming a Failed result.
        var model = await GetModelAsync(cancellationToken);

        // Redirecting standard output and error requires UseShellExecute to be false. The tool is
        // started by its bare name.
        var startInfo = new ProcessStartInfo
        {
            FileName = "copilot",
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        // A null, empty or whitespace model leaves out both the --model flag and its value, rather
        // than passing an empty argument.
        if (!string.IsNullOrWhiteSpace(model))
        {
            startInfo.ArgumentList.Add("--model");
            startInfo.ArgumentList.Add(model);
        }

        // ArgumentList passes each entry as a separate argument, so a prompt containing spaces or
        // quotes needs no manual escaping.
        startInfo.ArgumentList.Add("--prompt");
        startInfo.ArgumentList.Add(PromptToPlaylistPromptBuilder.Build(request, false));

        try
        {
            var response = await _processRunner.RunAsync(startInfo, null, cancellationToken);

            // Exit status is checked before the output is parsed. The error stream is only logged,
            // and the caller gets a fixed message.
            if (response.ExitCode != 0)
            {
                _logger.LogWarning("copilot CLI exited with code {Code}: {Error}", response.ExitCode, response.Error);
                return new PromptToPlaylistProviderResult(ProviderName, PromptToPlaylistProviderStatus.Failed, null, "GitHub Copilot CLI failed to interpret the prompt.");
            }

            // A null from Parse means the output could not be read as a playlist interpretation.
            var result = PromptToPlaylistPromptBuilder.Parse(response.Output);
            return result is null
                ? new PromptToPlaylistProviderResult(ProviderName, PromptToPlaylistProviderStatus.NoInterpretation, null, "GitHub Copilot CLI returned an invalid response.")
                : new PromptToPlaylistProviderResult(ProviderName, PromptToPlaylistProviderStatus.Success, result);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "GitHub Copilot CLI prompt-to-playlist failed");
            return new PromptToPlaylistProviderResult(ProviderName, PromptToPlaylistProviderStatus.Failed, null, ex.Message);
        }
    }

    /// <summary>
    /// Returns null, not an empty string, when there is no row or no model set. The whitespace
    /// check in InterpretAsync handles both cases.
    /// </summary>
    private async Task<string?> GetModelAsync(CancellationToken ct)
    {
        await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
        var prefs = await ctx.UserPreferences.AsNoTracking().OrderBy(p => p.Id).FirstOrDefaultAsync(ct);
        return prefs?.CopilotCliModel;
    }
}
