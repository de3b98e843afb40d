/*
 * Disposable source of MediaKeyPressed events, controlled by Start and Stop.
 */
using System;

namespace PelvaZo.Domain.Interfaces;

public interface IGlobalMediaKeyService : IDisposable
{
    void Start();
    void Stop();
    event EventHandler<MediaKeyAction> MediaKeyPressed;
}
