/*
 * Checks that a PairingBlob comes back unchanged through Encode and Decode, and that Encode throws
 * FormatException for plain HTTP to a private LAN address while it accepts plain HTTP to loopback.
 */
using PelvaZo.Remote.Contracts;

namespace PelvaZo.Tests.Contracts;

public class PairingBlobTests
{
    [Fact]
    public void Encode_then_decode_round_trips_and_refuses_cleartext_lan_endpoints()
    {
        var blob = new PairingBlob(1, "http://127.0.0.1:5734", "host", "phone", "tok", null);
        Assert.Equal(blob, PairingBlob.Decode(blob.Encode()));

        var lan = blob with { Endpoint = "http://192.168.1.20:5734" };
        Assert.Throws<FormatException>(() => lan.Encode());
    }
}
