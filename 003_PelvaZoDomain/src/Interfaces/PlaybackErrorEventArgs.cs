/*
 * Event arguments for a playback failure, naming the file and a reason, with an optional
 * exception.
 */
using PelvaZo.Domain.Models;
using System;

namespace PelvaZo.Domain.Interfaces;

public class PlaybackErrorEventArgs : EventArgs
{
    public string FilePath { get; }
    public string Reason { get; }
    /// <summary>
    /// Null when the failure has no underlying exception, since the constructor defaults it to
    /// null.
    /// </summary>
    public Exception? Exception { get; }

    public PlaybackErrorEventArgs(string filePath, string reason, Exception? exception = null)
    {
        FilePath = filePath;
        Reason = reason;
        Exception = exception;
    }
}
