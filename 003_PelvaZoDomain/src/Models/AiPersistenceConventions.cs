using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PelvaZo.Domain.Models;

/// <summary>Rules shared by everything that stores AI output for later reuse.</summary>
public static class AiPersistenceConventions
{
    /// <summary>
    /// SHA-256 (lowercase hex) of the input's JSON together with the provider name and model, so
    /// a stored result is reused only for the same input sent to the same provider and model.
    /// </summary>
    public static string ComputeInputSnapshotHash(object input, AiProviderContext provider)
    {
        var json = JsonSerializer.Serialize(new { input, provider.ProviderName, provider.OllamaModel });
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json))).ToLowerInvariant();
    }
}
