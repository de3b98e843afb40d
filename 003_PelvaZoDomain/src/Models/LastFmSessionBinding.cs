/*
 * Mutable record tying a session fingerprint to an account key and username, plus registration and
 * verification times.
 */
namespace PelvaZo.Domain.Models;

public sealed class LastFmSessionBinding
{
    public string SessionFingerprint { get; set; } = "";
    public string AccountKey { get; set; } = "";
    public string Username { get; set; } = "";
    public long RegisteredUnixTime { get; set; }
    public DateTime VerifiedAt { get; set; }
}
