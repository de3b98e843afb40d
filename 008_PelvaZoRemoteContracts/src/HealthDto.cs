/*
 * Health reply with status, API major version, server version and uptime.
 */
namespace PelvaZo.Remote.Contracts;

public sealed record HealthDto(
    string Status,
    int ApiMajorVersion,
    string ServerVersion,
    long UptimeSeconds);
