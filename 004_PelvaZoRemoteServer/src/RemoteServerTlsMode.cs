/*
 * Three TLS choices: none, self-signed certificate, or user-supplied certificate.
 */
namespace PelvaZo.Remote.Server;

public enum RemoteServerTlsMode
{
    None,
    SelfSigned,
    UserCert,
}
