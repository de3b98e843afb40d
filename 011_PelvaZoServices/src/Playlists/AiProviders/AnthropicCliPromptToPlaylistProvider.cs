/*
 * Runs the claude command-line tool in print mode to turn a playlist prompt into a parsed
 * interpretation, and maps the process outcome onto a provider result. The prompt built from the
 * request is handed to the process runner along with the start info. A nonzero exit code gives
 * Failed, output that cannot be parsed gives NoInterpretation, and any exception other than
 * cancellation is logged and returned as Failed.
 */
using System.Diagnostics;
using PelvaZo.Domain.Models;
using Microsoft.Extensions.Logging;

namespace PelvaZo.Services.Playlists.AiProviders;

public sealed class AnthropicCliPromptToPlaylistProvider(ILogger<AnthropicCliPromptToPlaylistProvider> logger, CloudCliProcessRunner processRunner)
    : IPromptToPlaylistProvider
{
    public string ProviderName => "anthropic-cli";

    public async Task<PromptToPlaylistProviderResult> InterpretAsync(
        AiPromptToPlaylistRequest request,
        CancellationToken cancellationToken = default)
    {
        // All three standard streams are redirected, which .NET allows only with UseShellExecute
        // false. CreateNoWindow stops a console window from appearing.
        var startInfo = new ProcessStartInfo
        {
            FileName = "claude",
            Arguments = "--print",
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };

        try
        {
            var response = await processRunner.RunAsync(startInfo, PromptToPlaylistPromptBuilder.Build(request, strictOutput: false), cancellationToken);
            // The exit code is checked before any output is parsed, so a failing run never reaches
            // Parse.
            if (response.ExitCode != 0)
            {
                logger.LogWarning("claude CLI exited with code {Code}: {Error}", response.ExitCode, response.Error);
                return new PromptToPlaylistProviderResult(ProviderName, PromptToPlaylistProviderStatus.Failed, null, "Anthropic CLI failed to interpret the prompt.");
            }

            var parsed = PromptToPlaylistPromptBuilder.Parse(response.Output);
            return parsed is null
                ? new PromptToPlaylistProviderResult(ProviderName, PromptToPlaylistProviderStatus.NoInterpretation, null, "Anthropic CLI returned an invalid response.")
                : new PromptToPlaylistProviderResult(ProviderName, PromptToPlaylistProviderStatus.Success, parsed);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The filter lets cancellation reach the caller instead of becoming a Failed result.
            // Any other exception is returned with its message.
            logger.LogWarning(ex, "Anthropic CLI prompt-to-playlist failed");
            return new PromptToPlaylistProviderResult(ProviderName, PromptToPlaylistProviderStatus.Failed, null, ex.Message);
        }
    }
}
