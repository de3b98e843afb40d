namespace PelvaZo.Domain.Models;

/// <summary>The exact device row and root an imported backup is allowed to bind to.</summary>
public sealed record DapTargetBinding(Guid TargetId, string RootPath);
