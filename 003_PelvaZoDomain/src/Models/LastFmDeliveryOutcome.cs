/*
 * Last.fm delivery outcome: sending, completed, retained or interrupted.
 */
namespace PelvaZo.Domain.Models;

public enum LastFmDeliveryOutcome
{
    Sending,
    Completed,
    Retained,
    Interrupted
}
