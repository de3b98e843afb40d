/*
 * Turns folder paths into opaque fixed-length keys, and maps a key back to the folder path whose
 * key matches within a folder tree.
 */
using System.Security.Cryptography;
using System.Text;
using PelvaZo.Domain.Models;

namespace PelvaZo.Remote.Server.Internal;

internal static class RemoteFolderKeyCodec
{
    public static string Encode(string path)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(path));
        // SHA-256 gives 32 bytes, whose Base64 is 44 chars ending in one '='; trimmed and made
        // URL-safe, the key is 43 chars.
        return Convert.ToBase64String(hash).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    public static string? Resolve(IEnumerable<FolderNode> roots, string key, int? libraryFolderId = null)
    {
        foreach (var node in Flatten(roots))
        {
            if (libraryFolderId is not null && node.LibraryFolderId != libraryFolderId) continue;
            // Every visited node is rehashed, in depth-first pre-order; a key of a different
            // length simply compares unequal.
            if (CryptographicOperations.FixedTimeEquals(
                    Encoding.ASCII.GetBytes(Encode(node.Path)),
                    Encoding.ASCII.GetBytes(key)))
            {
                return node.Path;
            }
        }
        return null;
    }

    private static IEnumerable<FolderNode> Flatten(IEnumerable<FolderNode> nodes)
    {
        foreach (var node in nodes)
        {
            yield return node;
            foreach (var child in Flatten(node.Children))
                yield return child;
        }
    }
}
