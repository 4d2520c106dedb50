/*
 * Keeps one published session's lease alive by waiting LeaseRenewAfterSeconds, with a one-second
 * floor, then calling RenewAsync, repeating after each success. A lease-loss error code raises
 * LeaseLost and stops with reason LeaseLost, any other failure stops with Failed, and cancellation
 * stops with Cancelled or Disposed and error None. The _gate lock guards _activeRun, _disposed and
 * _disposeTask, so at most one run is active and disposal starts once; DisposeAsync cancels the
 * shared token and awaits the active run before disposing the token source.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DradeFen.Rendezvous.Contracts;

namespace DradeFen.Rendezvous.Client;

/// <summary>Describes why bounded lease maintenance stopped.</summary>
public sealed class LeaseMaintenanceResult
{
    /// <summary>Initializes result.</summary>
    internal LeaseMaintenanceResult(LeaseMaintenanceStopReason reason, RendezvousErrorCode error)
    {
        Reason = reason;
        Error = error;
    }

    /// <summary>Gets stop reason.</summary>
    public LeaseMaintenanceStopReason Reason { get; }

    /// <summary>Gets final typed error code, or None for cancellation/disposal.</summary>
    public RendezvousErrorCode Error { get; }
}

/// <summary>Runs one bounded per-session lease renewal loop.</summary>
public sealed class SessionLeaseMaintainer : IAsyncDisposable
{
    private readonly object _gate = new();
    /// <summary>
    /// Linked into every run, so disposal cancels a pending delay or renewal request.
    /// </summary>
    private readonly CancellationTokenSource _disposeCancellation = new();
    private readonly IRendezvousPublisherClient _publisher;
    private readonly PublishedSession _session;
    private readonly string _publisherCredential;
    private readonly IRendezvousDelay _delay;
    /// <summary>
    /// Non-null while a run is in progress; RunAsync uses it to reject a second concurrent run.
    /// </summary>
    private Task<LeaseMaintenanceResult>? _activeRun;
    /// <summary>
    /// Cached so repeated DisposeAsync calls await the same shutdown.
    /// </summary>
    private Task? _disposeTask;
    private bool _disposed;

    /// <summary>Initializes maintenance for one published session; tests may use a fake delay.</summary>
    internal SessionLeaseMaintainer(
        IRendezvousPublisherClient publisher,
        PublishedSession session,
        string publisherCredential,
        IRendezvousDelay? delay = null)
    {
        _publisher = publisher;
        _session = session;
        _publisherCredential = publisherCredential;
        _delay = delay ?? new SystemRendezvousDelay();
    }

    /// <summary>Raised when lease loss is observed.</summary>
    public event EventHandler? LeaseLost;

    /// <summary>Begins the maintenance cycle. Only one run may be active at a time.</summary>
    public Task<LeaseMaintenanceResult> RunAsync(CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(SessionLeaseMaintainer));
            if (_activeRun is not null) throw new InvalidOperationException("Lease maintenance is already running.");
            // The task is stored under the lock before any of its body can clear it.
            _activeRun = RunCoreAsync(cancellationToken);
            return _activeRun;
        }
    }

    /// <summary>Cancels maintenance and waits only for the active renewal request to settle.</summary>
    public ValueTask DisposeAsync()
    {
        lock (_gate)
        {
            // Later calls return the first disposal's task instead of cancelling again.
            if (_disposeTask is not null) return new ValueTask(_disposeTask);
            _disposed = true;
            _disposeCancellation.Cancel();
            // Only the run active at this moment is awaited; a later RunAsync throws because
            // _disposed is already set.
            _disposeTask = FinishDisposeAsync(_activeRun);
            return new ValueTask(_disposeTask);
        }
    }

    private async Task FinishDisposeAsync(Task<LeaseMaintenanceResult>? active)
    {
        // The token source is disposed even if the awaited run faults, and the fault then
        // propagates to the disposer.
        try { if (active is not null) await active.ConfigureAwait(false); }
        finally { _disposeCancellation.Dispose(); }
    }

    private async Task<LeaseMaintenanceResult> RunCoreAsync(CancellationToken cancellationToken)
    {
        // Yielding first keeps the finally block from clearing _activeRun before RunAsync has
        // assigned it, which could otherwise happen if the token were already cancelled.
        await Task.Yield();
        using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken, _disposeCancellation.Token);
        try
        {
            while (true)
            {
                // A zero or negative renew interval becomes one second, e.g. 0 waits 1 second.
                await _delay.DelayAsync(TimeSpan.FromSeconds(Math.Max(1, _session.LeaseRenewAfterSeconds)), linked.Token)
                    .ConfigureAwait(false);
                RendezvousClientResult<RenewLeaseResponse> renewed = await _publisher
                    .RenewAsync(_session, _publisherCredential, linked.Token)
                    .ConfigureAwait(false);
                if (renewed.IsSuccess) continue;
                if (renewed.Error is RendezvousErrorCode.LeaseConflict or RendezvousErrorCode.LeaseExpired or RendezvousErrorCode.Unauthorized or RendezvousErrorCode.NotFound)
                {
                    // Subscribers run synchronously on the loop before the result is returned.
                    LeaseLost?.Invoke(this, EventArgs.Empty);
                    return new LeaseMaintenanceResult(LeaseMaintenanceStopReason.LeaseLost, renewed.Error);
                }
                return new LeaseMaintenanceResult(LeaseMaintenanceStopReason.Failed, renewed.Error);
            }
        }
        catch (OperationCanceledException) when (linked.IsCancellationRequested)
        {
            // When caller and disposal both cancelled, Disposed is reported; cancellations not
            // from the linked token propagate as faults.
            return new LeaseMaintenanceResult(
                _disposeCancellation.IsCancellationRequested ? LeaseMaintenanceStopReason.Disposed : LeaseMaintenanceStopReason.Cancelled,
                RendezvousErrorCode.None);
        }
        finally
        {
            // Clearing the run lets RunAsync start a new loop after this one stops, unless the
            // maintainer has been disposed.
            lock (_gate) { _activeRun = null; }
        }
    }
}
