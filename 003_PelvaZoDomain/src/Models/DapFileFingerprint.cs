using System.Security.Cryptography;
using PelvaZo.Domain.Models;

namespace PelvaZo.Domain.Models;

/// <summary>A concrete byte-level fingerprint of the file currently occupying a DAP sync destination.</summary>
/// <param name="Length">Exact byte length of the on-device destination file.</param>
/// <param name="Sha256">SHA-256 digest of that destination file's contents.</param>
public sealed record DapFileFingerprint(long Length, string Sha256);
