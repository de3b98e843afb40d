/*
 * What Last.fm delivery is waiting on, one of eight states.
 */
namespace PelvaZo.Domain.Models;

public enum LastFmDeliveryWaiting
{
    Disabled,
    Offline,
    Unverified,
    Ready,
    Sending,
    RetryDelay,
    Reconnect,
    RequestBlocked
}
