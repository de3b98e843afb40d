/*
 * Runs a cloud CLI process and ties its lifetime to both caller cancellation and connectivity.
 * Each RunAsync call creates a CloudCliOperation, which links the caller token to its own source.
 * That source is cancelled when connectivity goes offline, and cancellation kills the process
 * tree. RunAsync starts draining stdout and stderr before writing input, so a child that fills its
 * output pipes cannot stall the input write. Cancellation surfaces either as
 * OperationCanceledException or as AiOfflineException.
 */
using System.Diagnostics;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Services.Connectivity;

namespace PelvaZo.Services;

public sealed class CloudCliProcessRunner
{
    private readonly IConnectivityService _connectivity;
    private readonly ICloudCliProcessLauncher _launcher;

    public CloudCliProcessRunner(IConnectivityService connectivity, ICloudCliProcessLauncher launcher)
    {
        _connectivity = connectivity;
        _launcher = launcher;
    }

    /// <summary>
    /// The caller must dispose the returned operation to unsubscribe it from the connectivity
    /// event.
    /// </summary>
    public CloudCliOperation BeginOperation(CancellationToken cancellationToken = default) =>
        new(_connectivity, _launcher, cancellationToken);

    public async Task<GeminiCliResponse> RunAsync(
        ProcessStartInfo startInfo, string? input, CancellationToken cancellationToken = default)
    {
        using var operation = BeginOperation(cancellationToken);
        using var process = operation.Start(startInfo);
        try
        {
            var output = process.StandardOutput.ReadToEndAsync(operation.Token);
            var error = process.StandardError.ReadToEndAsync(operation.Token);
            if (input is not null)
            {
                operation.ThrowIfCancelled();
                await process.StandardInput.WriteAsync(input.AsMemory(), operation.Token);
                // Closing stdin sends end-of-input, which a child reading until EOF needs before
                // it can finish.
                process.StandardInput.Close();
            }
            await Task.WhenAll(output, error);
            await process.WaitForExitAsync(operation.Token);
            operation.ThrowIfCancelled();
            return new GeminiCliResponse(process.ExitCode, await output, await error);
        }
        catch (Exception) when (operation.Token.IsCancellationRequested)
        {
            // Any exception raised once the token is cancelled, such as a read broken by the kill,
            // is replaced by the cancellation or offline exception.
            operation.ThrowIfCancelled();
            throw;
        }
        finally
        {
            // After a normal exit HasExited is true, so this only kills a process left running by
            // an error or cancellation.
            operation.KillOwnedProcess();
        }
    }
}

// Owns cancellation and process lifetime for one CLI invocation.
public sealed class CloudCliOperation : IDisposable
{
    private readonly IConnectivityService _connectivity;
    private readonly ICloudCliProcessLauncher _launcher;
    private readonly CancellationTokenSource _cancellation;
    private readonly CancellationToken _callerToken;
    private readonly CancellationToken _token;
    private readonly CancellationTokenRegistration _registration;
    private readonly object _sync = new();
    private Process? _process;
    private bool _offline;
    private bool _disposed;

    internal CloudCliOperation(
        IConnectivityService connectivity, ICloudCliProcessLauncher launcher, CancellationToken cancellationToken)
    {
        _connectivity = connectivity;
        _launcher = launcher;
        _callerToken = cancellationToken;
        _cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _token = _cancellation.Token;
        // The registration kills the process as soon as the linked source cancels, whether the
        // cause is the caller or going offline.
        _registration = _cancellation.Token.Register(KillOwnedProcess);
        _connectivity.EffectiveConnectivityChanged += ConnectivityChanged;
        // An operation created while offline starts already cancelled, so Start throws
        // AiOfflineException.
        if (!_connectivity.IsEffectivelyOnline) ConnectivityChanged(false);
    }

    public CancellationToken Token => _token;

    public Process Start(ProcessStartInfo startInfo)
    {
        lock (_sync)
        {
            ThrowIfCancelled();
            _process = _launcher.Start(startInfo);
            return _process;
        }
    }

    public void Attach(Process process)
    {
        // The process is recorded before the check, so a cancelled operation kills it rather than
        // leaving it running.
        lock (_sync) { _process = process; try { ThrowIfCancelled(); } catch { KillOwnedProcess(); throw; } }
    }

    public void ThrowIfCancelled()
    {
        lock (_sync)
        {
            // Caller cancellation is checked first, so it surfaces as OperationCanceledException
            // even when the link is also offline.
            _callerToken.ThrowIfCancellationRequested();
            // Polling here detects offline state even when no change event was raised.
            if (!_connectivity.IsEffectivelyOnline) ConnectivityChanged(false);
            if (_offline) throw new AiOfflineException();
            Token.ThrowIfCancellationRequested();
        }
    }

    private void ConnectivityChanged(bool online)
    {
        if (online) return;
        lock (_sync)
        {
            // After Dispose the source is disposed and Cancel would throw ObjectDisposedException,
            // so the flag is checked under the same lock.
            if (_disposed) return;
            _offline = true; _cancellation.Cancel();
        }
    }

    internal void KillOwnedProcess()
    {
        lock (_sync)
        {
            if (_process is null) return;
            // Exceptions are ignored when the process has already exited or cannot be killed.
            try { if (!_process.HasExited) _process.Kill(entireProcessTree: true); }
            catch (InvalidOperationException) { }
            catch (System.ComponentModel.Win32Exception) { }
        }
    }

    public void Dispose()
    {
        // Setting the flag under the lock stops a concurrent ConnectivityChanged from cancelling
        // the source while it is disposed. The process itself is not disposed here.
        lock (_sync) { if (_disposed) return; _disposed = true; }
        _connectivity.EffectiveConnectivityChanged -= ConnectivityChanged;
        _registration.Dispose(); _cancellation.Dispose();
    }
}
