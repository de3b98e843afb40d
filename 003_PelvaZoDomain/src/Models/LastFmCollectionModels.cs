using System;

namespace PelvaZo.Domain.Models;

public sealed record LastFmDeliveryStatus(
    LastFmDeliveryWaiting Waiting,
    DateTimeOffset? LastAttemptAt = null,
    LastFmDeliveryOutcome? LastOutcome = null,
    DateTimeOffset? RetryEligibleAt = null);

/// <summary>
/// Equality is by value over all three fields, so a new session fingerprint or consent generation
/// gives a context that no longer equals one captured earlier.
/// </summary>
public sealed record LastFmCollectionContext(
    string AccountKey,
    string SessionFingerprint,
    long ConsentGeneration);

/// <summary>
/// The saved account's identity plus its daily-submission opt-in. The session secret itself is never
/// carried here; <see cref="SessionFingerprint"/> is a non-secret correlation marker and
/// <see cref="AccountKey"/> a stable non-identifying label for the account.
/// </summary>
public sealed record LastFmAccountState(
    bool Enabled,
    string? SessionFingerprint,
    string? AccountKey,
    string? Username,
    long ConsentGeneration,
    string? VerificationError = null)
{
    /// <summary>
    /// The (account, consent-generation) a play must be recorded under to count as eligible for
    /// this account's collection.
    /// Null when there is no saved session or submission is disabled.
    /// </summary>
    public LastFmCollectionContext? CollectionContext =>
        Enabled && SessionFingerprint is not null
            ? new LastFmCollectionContext(AccountKey!, SessionFingerprint, ConsentGeneration)
            : null;
}

/// <summary>
/// Owner is the context in effect when the play was recorded. The play counts for the account only
/// while Owner equals the account's current CollectionContext.
/// </summary>
public sealed record LastFmOwnedPlay(
    LastFmCollectionContext Owner,
    string Artist,
    string Track,
    DateTimeOffset Timestamp,
    string? Album = null,
    string? AlbumArtist = null,
    int? TrackNumber = null,
    int? DurationSeconds = null);
