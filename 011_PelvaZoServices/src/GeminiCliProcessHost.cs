using System.Diagnostics;

namespace PelvaZo.Services;

/// <summary>
/// Runs the gemini command-line tool for every Gemini CLI feature, one run at a time, through the
/// connectivity-aware process runner.
/// </summary>
public sealed class GeminiCliProcessHost(CloudCliProcessRunner processRunner)
{
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Sends the system prompt (when given) followed by the prompt on standard input; a model
    /// name selects the model, and an empty one leaves the tool's default.
    /// </summary>
    public async Task<GeminiCliResponse> SendAsync(
        string? prompt, string? model, string? systemPrompt, CancellationToken cancellationToken = default)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = "gemini",
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        if (!string.IsNullOrWhiteSpace(model))
        {
            startInfo.ArgumentList.Add("--model");
            startInfo.ArgumentList.Add(model.Trim());
        }
        var input = string.Join("\n\n", new[] { systemPrompt, prompt }.Where(p => !string.IsNullOrWhiteSpace(p)));

        await _gate.WaitAsync(cancellationToken);
        try
        {
            return await processRunner.RunAsync(startInfo, input, cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }
}
