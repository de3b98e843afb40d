namespace PelvaZo.Remote.Server.Internal;

/// <summary>
/// Narrow seam over the mDNS responder for the TDD boundary tests. Not part of
/// the extractable abstractions surface (consumers swap implementations through
/// that surface).
/// </summary>
internal interface IMdnsAdvertisement : IDisposable
{
    /// <summary>
    /// tlsMode is passed so the advertisement reflects how the server is listening.
    /// </summary>
    void Start(int port, string instanceName, RemoteServerTlsMode tlsMode);

    /// <summary>
    /// sendGoodbye chooses whether peers are told the service is leaving.
    /// </summary>
    void Stop(bool sendGoodbye);
}
