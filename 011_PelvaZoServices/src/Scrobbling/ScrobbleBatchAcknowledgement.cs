/*
 * Checks an XML scrobble-submission response against the batch that was sent and yields one
 * ignored code per batch item only when the response matches it exactly. Any failed check returns
 * false with an empty code array. A response with status "failed" can still report a positive API
 * error code through the longer overload.
 */
using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using PelvaZo.Domain.Models;

namespace PelvaZo.Services.Scrobbling;

internal static class ScrobbleBatchAcknowledgement
{
    internal static bool TryParse(string? response, IReadOnlyList<PendingScrobble> batch, out int[] ignoredCodes) =>
        TryParse(response, batch, out ignoredCodes, out _);

    /// <summary>
    /// On every false return ignoredCodes stays empty; apiErrorCode is set only for a failed status
    /// whose single child is an error element with a positive code.
    /// </summary>
    internal static bool TryParse(string? response, IReadOnlyList<PendingScrobble> batch, out int[] ignoredCodes, out int? apiErrorCode)
    {
        ignoredCodes = [];
        apiErrorCode = null;
        if (string.IsNullOrWhiteSpace(response)) return false;
        try {
            using var text = new StringReader(response);
            // DTDs are prohibited and no resolver is set, so no external entities are loaded;
            // input over 1,048,576 characters throws XmlException, which returns false below.
            using var reader = XmlReader.Create(text, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 1_048_576L });
            var root = XDocument.Load(reader).Root;
            if (root?.Name != "lfm") return false;
            var children = root.Elements().ToArray();
            if ((string?)root.Attribute("status") == "failed") {
                if (children.Length == 1 && children[0].Name == "error"
                    && TryReadNonnegativeInt((string?)children[0].Attribute("code"), out var code) && code > 0)
                    apiErrorCode = code;
                return false;
            }
            if ((string?)root.Attribute("status") != "ok" || children.Length != 1 || children[0].Name != "scrobbles") return false;
            var summary = children[0];
            // The counts must split the batch exactly; for a batch of 5, accepted=3 requires
            // ignored=2.
            if (!TryReadNonnegativeInt((string?)summary.Attribute("accepted"), out var accepted)
                || !TryReadNonnegativeInt((string?)summary.Attribute("ignored"), out var ignored)
                || accepted > batch.Count || ignored != batch.Count - accepted) return false;
            var scrobbles = summary.Elements().ToArray();
            // Elements match batch items by position, so the counts must be equal.
            if (scrobbles.Length != batch.Count) return false;
            var codes = new int[batch.Count]; var zeroIgnored = 0;
            for (var i = 0; i < scrobbles.Length; i++) {
                var element = scrobbles[i];
                if (element.Name != "scrobble") return false;
                var timestamp = element.Elements("timestamp").ToArray();
                var message = element.Elements("ignoredMessage").ToArray();
                // Each scrobble needs exactly one text-only timestamp equal to its batch item's
                // timestamp and exactly one text-only ignoredMessage with a nonnegative code.
                if (timestamp.Length != 1 || timestamp[0].HasElements || !long.TryParse(timestamp[0].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var echoed)
                    || echoed != batch[i].Timestamp || message.Length != 1 || message[0].HasElements || !TryReadNonnegativeInt((string?)message[0].Attribute("code"), out var ignoredCode))
                    return false;
                codes[i] = ignoredCode;
                // Code 0 marks an accepted item.
                if (ignoredCode == 0) zeroIgnored++;
            }
            // Codes [0,0,1] require accepted=2.
            if (zeroIgnored != accepted) return false;
            ignoredCodes = codes;
            return true;
        }
        catch (XmlException) { return false; }
    }

    /// <summary>
    /// Negative values fail, and the invariant culture keeps parsing independent of the machine's
    /// locale.
    /// </summary>
    private static bool TryReadNonnegativeInt(string? value, out int number) => int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out number) && number >= 0;
}
