/*
 * Defines the remote server's telemetry in two parts: RemoteServerLog, a static set of precompiled
 * log messages, and RemoteServerMetrics, which owns a disposable Meter and its counters. Each log
 * helper passes its own event-name constant as the first template argument. That name therefore
 * appears both as EventId.Name and as the EventName property of the message. Disposing the metrics
 * instance disposes the meter.
 */
using System.Diagnostics.Metrics;

using Microsoft.Extensions.Logging;

namespace PelvaZo.Remote.Server.Internal;

/// <summary>
/// Structured-event logger messages for the remote server. Using
/// <see cref="LoggerMessage"/>.<c>Define</c> keeps the log template
/// (and therefore the <c>EventName</c> property) stable — log sinks and
/// dashboards can rely on the event names even if the call sites move around.
/// </summary>
internal static class RemoteServerLog {
  /// <summary>
  /// Each constant serves both as the EventId name and as the {EventName} value. Event ids are
  /// grouped by thousands per area: 1xxx auth, 2xxx certificate, 3xxx hub, 4xxx stream, 5xxx write
  /// limits.
  /// </summary>
  public const string EvAuthSuccess = "RemoteAuth.Success";
  public const string EvAuthFailure = "RemoteAuth.Failure";
  public const string EvAuthRateLimited = "RemoteAuth.RateLimited";
  public const string EvCertMinted = "RemoteCert.Minted";
  public const string EvCertRotated = "RemoteCert.Rotated";
  public const string EvHubConnected = "RemoteHub.Connected";
  public const string EvHubDisconnected = "RemoteHub.Disconnected";
  public const string EvHubRevokedDisconnect = "RemoteHub.RevokedDisconnect";
  public const string EvStreamRangeServed = "RemoteStream.RangeServed";
  public const string EvWriteRateLimited = "RemoteWrite.RateLimited";

  /// <summary>
  /// Delegates are built once during static initialisation. The generic type arguments must match
  /// the placeholders left to right: here string EventName, int TokenId, string TokenName, string
  /// Ip. Reordering a placeholder without reordering the type arguments binds values to the wrong
  /// names.
  /// </summary>
  private static readonly Action<ILogger, string, int, string, string, Exception?> s_authSuccess =
      LoggerMessage.Define<string, int, string, string>(
          LogLevel.Debug, new EventId(1001, EvAuthSuccess),
          "{EventName} token {TokenId} ({TokenName}) from {Ip}");

  /// <summary>
  /// Logged at Warning, unlike the Debug-level success event. The message carries whatever hash
  /// string the caller supplies.
  /// </summary>
  private static readonly Action<ILogger, string, string, string, Exception?> s_authFailure =
      LoggerMessage.Define<string, string, string>(
          LogLevel.Warning, new EventId(1002, EvAuthFailure),
          "{EventName} from {Ip} (token hash={TokenHash})");

  private static readonly Action<ILogger, string, string, Exception?> s_authRateLimited =
      LoggerMessage.Define<string, string>(
          LogLevel.Warning, new EventId(1003, EvAuthRateLimited),
          "{EventName} from {Ip}");

  /// <summary>
  /// The :u format renders NotAfter as a universal sortable date-time string. The minted and
  /// rotated events share this template and differ only by event id and name.
  /// </summary>
  private static readonly Action<ILogger, string, string, DateTimeOffset, Exception?> s_certMinted =
      LoggerMessage.Define<string, string, DateTimeOffset>(
          LogLevel.Information, new EventId(2001, EvCertMinted),
          "{EventName} fingerprint={Fingerprint} notAfter={NotAfter:u}");

  private static readonly Action<ILogger, string, string, DateTimeOffset, Exception?> s_certRotated =
      LoggerMessage.Define<string, string, DateTimeOffset>(
          LogLevel.Information, new EventId(2002, EvCertRotated),
          "{EventName} fingerprint={Fingerprint} notAfter={NotAfter:u}");

  private static readonly Action<ILogger, string, string, int, Exception?> s_hubConnected =
      LoggerMessage.Define<string, string, int>(
          LogLevel.Debug, new EventId(3001, EvHubConnected),
          "{EventName} connection={ConnectionId} token={TokenId}");

  private static readonly Action<ILogger, string, string, Exception?> s_hubDisconnected =
      LoggerMessage.Define<string, string>(
          LogLevel.Debug, new EventId(3002, EvHubDisconnected),
          "{EventName} connection={ConnectionId}");

  /// <summary>
  /// Count is the number of connections the caller aborted for the revoked token.
  /// </summary>
  private static readonly Action<ILogger, string, int, int, Exception?> s_hubRevokedDisconnect =
      LoggerMessage.Define<string, int, int>(
          LogLevel.Information, new EventId(3003, EvHubRevokedDisconnect),
          "{EventName} token={TokenId} connectionsAborted={Count}");

  /// <summary>
  /// Bytes is a long, so byte totals are not limited to the int range. StatusCode is the integer
  /// status the caller supplies.
  /// </summary>
  private static readonly Action<ILogger, string, int, long, int, Exception?> s_streamServed =
      LoggerMessage.Define<string, int, long, int>(
          LogLevel.Debug, new EventId(4001, EvStreamRangeServed),
          "{EventName} track={TrackId} bytes={Bytes} status={StatusCode}");

  /// <summary>
  /// Key, method and path identify the blocked write. Key is whatever string the caller used for
  /// limiting.
  /// </summary>
  private static readonly Action<ILogger, string, string, string, string, Exception?> s_writeRateLimited =
      LoggerMessage.Define<string, string, string, string>(
          LogLevel.Warning, new EventId(5001, EvWriteRateLimited),
          "{EventName} key={Key} method={Method} path={Path}");

  /// <summary>
  /// Each public helper fills in the event-name constant and a null exception, so callers pass only
  /// the variable values.
  /// </summary>
  public static void AuthSuccess(ILogger logger, int tokenId, string tokenName, string ip)
      => s_authSuccess(logger, EvAuthSuccess, tokenId, tokenName, ip, null);

  public static void AuthFailure(ILogger logger, string ip, string tokenHash)
      => s_authFailure(logger, EvAuthFailure, ip, tokenHash, null);

  public static void AuthRateLimited(ILogger logger, string ip)
      => s_authRateLimited(logger, EvAuthRateLimited, ip, null);

  public static void CertMinted(ILogger logger, string fingerprint, DateTimeOffset notAfter)
      => s_certMinted(logger, EvCertMinted, fingerprint, notAfter, null);

  public static void CertRotated(ILogger logger, string fingerprint, DateTimeOffset notAfter)
      => s_certRotated(logger, EvCertRotated, fingerprint, notAfter, null);

  public static void HubConnected(ILogger logger, string connectionId, int tokenId)
      => s_hubConnected(logger, EvHubConnected, connectionId, tokenId, null);

  public static void HubDisconnected(ILogger logger, string connectionId)
      => s_hubDisconnected(logger, EvHubDisconnected, connectionId, null);

  public static void HubRevokedDisconnect(ILogger logger, int tokenId, int count)
      => s_hubRevokedDisconnect(logger, EvHubRevokedDisconnect, tokenId, count, null);

  public static void StreamServed(ILogger logger, int trackId, long bytes, int statusCode)
      => s_streamServed(logger, EvStreamRangeServed, trackId, bytes, statusCode, null);

  public static void WriteRateLimited(ILogger logger, string key, string method, string path)
      => s_writeRateLimited(logger, EvWriteRateLimited, key, method, path, null);
}

/// <summary>
/// <see cref="Meter"/>-backed counters / gauges for the remote server. Any listener
/// subscribed to <see cref="MeterName"/> (OpenTelemetry or an in-memory
/// <see cref="MeterListener"/>) picks these up. Metric names follow the OpenTelemetry
/// semantic-convention style: dotted lower-case, namespaced by domain (e.g. <c>remote.auth.success</c>).
/// </summary>
public sealed class RemoteServerMetrics : IDisposable {
  /// <summary>
  /// Listeners subscribe by this exact string, so renaming it detaches any listener configured for
  /// the old name.
  /// </summary>
  public const string MeterName = "PelvaZo.Remote.Server";

  private readonly Meter _meter;
  private readonly Counter<long> _authSuccess;
  private readonly Counter<long> _authFailure;
  private readonly Counter<long> _authRateLimited;
  private readonly Counter<long> _writeRateLimited;
  /// <summary>
  /// This is an UpDownCounter because connections close: HubConnected adds 1 and HubDisconnected
  /// adds -1. Three connects and one disconnect therefore report 2. The value stays correct only if
  /// each connect is paired with exactly one disconnect.
  /// </summary>
  private readonly UpDownCounter<long> _hubActive;
  private readonly Counter<long> _streamBytes;

  public RemoteServerMetrics() {
    _meter = new Meter(MeterName);
    _authSuccess = _meter.CreateCounter<long>(
        "remote.auth.success", description: "Successful bearer-token authentications.");
    _authFailure = _meter.CreateCounter<long>(
        "remote.auth.failure", description: "Rejected bearer-token authentications (unknown or revoked token).");
    _authRateLimited = _meter.CreateCounter<long>(
        "remote.auth.rate_limited", description: "Authentication attempts blocked by the per-IP failure limiter.");
    _writeRateLimited = _meter.CreateCounter<long>(
        "remote.write.rate_limited", description: "State-changing requests blocked by the per-device write rate limiter.");
    _hubActive = _meter.CreateUpDownCounter<long>(
        "remote.hub.connections.active", description: "Currently-open SignalR hub connections.");
    // By is the byte unit. Being a Counter, this instrument should only grow, which is why
    // StreamBytes filters its input.
    _streamBytes = _meter.CreateCounter<long>(
        "remote.stream.bytes.total", unit: "By", description: "Bytes served from the track stream endpoint (full + range responses).");
  }

  public void AuthSuccess() => _authSuccess.Add(1);

  public void AuthFailure() => _authFailure.Add(1);

  public void AuthRateLimited() => _authRateLimited.Add(1);

  public void WriteRateLimited() => _writeRateLimited.Add(1);

  public void HubConnected() => _hubActive.Add(1);

  public void HubDisconnected() => _hubActive.Add(-1);

  /// <summary>
  /// Zero and negative values are dropped: zero adds nothing, and a negative value would shrink a
  /// counter meant only to grow. StreamBytes(0) and StreamBytes(-5) record nothing, while
  /// StreamBytes(4096) adds 4096.
  /// </summary>
  public void StreamBytes(long bytes) {
    if (bytes > 0) _streamBytes.Add(bytes);
  }

  /// <summary>
  /// Disposing the meter stops publishing all six instruments, so later Add calls are no longer
  /// reported to listeners.
  /// </summary>
  public void Dispose() => _meter.Dispose();
}
