/*
 * Builds one status sentence for the Last.fm delivery queue by joining three parts: a description
 * of what delivery is waiting on, a clause about the last queue attempt and its outcome, and an
 * optional clause saying when a retry becomes eligible. Timestamps are converted to local time and
 * shown in the short general "g" pattern.
 */
using PelvaZo.Domain.Models;

namespace PelvaZo.Presentation.Scrobbling;

public static class LastFmDeliveryStatusFormatter
{
    public static string Format(LastFmDeliveryStatus status)
    {
        // Any Waiting value not listed here falls through to the ready message.
        string waiting = status.Waiting switch
        {
            LastFmDeliveryWaiting.Disabled => "Delivery disabled in saved settings.",
            LastFmDeliveryWaiting.Offline => "Delivery waiting for an online connection.",
            LastFmDeliveryWaiting.Unverified => "Delivery waiting for a connected, verified account.",
            LastFmDeliveryWaiting.Sending => "Sending queued plays.",
            LastFmDeliveryWaiting.RetryDelay => "Delivery waiting after a temporary failure.",
            LastFmDeliveryWaiting.Reconnect => "Delivery blocked by an invalid session. Disconnect, then connect Last.fm again.",
            LastFmDeliveryWaiting.RequestBlocked => "Delivery blocked by a Last.fm request error. Review API credentials before reconnecting.",
            _ => "Automatic delivery ready."
        };
        // This text only appears when LastAttemptAt has a value; any unlisted outcome reads
        // "unknown".
        string outcome = status.LastOutcome switch
        {
            LastFmDeliveryOutcome.Sending => "in progress",
            LastFmDeliveryOutcome.Completed => "acknowledged plays processed",
            LastFmDeliveryOutcome.Retained => "unacknowledged plays retained",
            LastFmDeliveryOutcome.Interrupted => "interrupted; unacknowledged plays retained",
            _ => "unknown"
        };
        string last = status.LastAttemptAt is { } at ? $" Last queue attempt this session: {at.ToLocalTime():g} — {outcome}." : " No queue attempt recorded this session.";
        string retry = status.RetryEligibleAt is { } eligible ? $" Retry eligible from {eligible.ToLocalTime():g}; automatic delivery may run later." : "";
        // Each optional part starts with its own space, so plain concatenation is enough; with no
        // attempt and no retry time the result is the waiting text followed by " No queue attempt
        // recorded this session."
        return waiting + last + retry;
    }
}
