namespace PelvaZo.Domain.Interfaces;

/// <summary>
/// A long-running worker; Completion finishes when its work loop ends, and is already complete
/// before the worker starts.
/// </summary>
public interface IBackgroundWorker
{
    Task Completion { get; }
}
