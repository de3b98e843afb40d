/*
 * Server diagnostics: hub connections, certificate details, auth failures, TLS mode and uptime.
 */
using System;

namespace PelvaZo.Remote.Contracts;

public sealed record DiagDto(
    int ActiveHubConnections,
    string? CertFingerprint,
    DateTimeOffset? CertExpiresAtUtc,
    int RecentAuthFailures,
    string TlsMode,
    long UptimeSeconds);
