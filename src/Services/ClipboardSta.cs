using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace ElsaNix.Windows.Services;

/// <summary>
/// All clipboard traffic goes through one shared, long-lived STA thread.
///
/// The clipboard on Windows is a shared, cross-process resource, and the API is
/// thread-bound. A single worker queues clipboard calls instead of starting a new
/// thread for each one.
///
/// Timeouts are enforced by the CALLER detaching: the worker finishes whatever it owns;
/// the orphaned operation and its eventual result are discarded. A worker that has been
/// busy longer than <see cref="StuckThresholdMs"/> is swapped out for a fresh one before
/// the next operation queues, so new work does not wait behind a stuck call.
/// </summary>
public static class ClipboardSta
{
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(3);
    private const long StuckThresholdMs = 500;

    private static readonly object Gate = new();
    private static Worker? _worker;

    /// <summary>
    /// Run <paramref name="work"/> on the shared STA thread; <c>false</c> when it did not
    /// finish before the timeout or threw.
    /// </summary>
    public static Task<(bool Ok, T Value)> RunAsync<T>(Func<T> work, string op, TimeSpan? timeout = null)
    {
        var limit = timeout ?? DefaultTimeout;
        // Continuations run asynchronously so the caller's await does not resume on the STA thread
        // and hold it while the next clipboard call waits in the queue.
        var tcs = new TaskCompletionSource<(bool, T)>(TaskCreationOptions.RunContinuationsAsynchronously);
        var worker = Rent(op);
        // Taken before posting so the closure can report how long the call sat in the queue;
        // TickCount64 is monotonic and does not wrap.
        var queuedAt = Environment.TickCount64;

        // Posting fails only when this worker was retired between Rent and here; the call then
        // reports failure at once instead of waiting out the timeout.
        if (!worker.TryPost(() =>
        {
            var started = Environment.TickCount64;
            var wait = started - queuedAt;
            if (wait > 300)
            {
                Log.Information("ClipboardSta: {Op} waited {Ms} ms in the queue behind another clipboard call", op, wait);
            }

            // Recording the start lets a later Rent see that this call has been running too long
            // and move new work to a fresh thread.
            worker.MarkBusy(op, started);
            T value;
            try
            {
                value = work();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "ClipboardSta: {Op} threw — clipboard held by {Holder}", op, DescribeHolder());
                // Cleared before completing so that a Rent racing with completion never sees a
                // finished call as still busy.
                worker.MarkIdle();
                // TrySetResult because the caller may already have detached on timeout; the late
                // result is dropped.
                tcs.TrySetResult((false, default!));
                return;
            }

            worker.MarkIdle();
            var took = Environment.TickCount64 - started;
            if (took > StuckThresholdMs)
            {
                Log.Information("ClipboardSta: {Op} took {Ms} ms", op, took);
            }
            tcs.TrySetResult((true, value));
        }))
        {
            Log.Debug("ClipboardSta: {Op} could not be queued (worker retired)", op);
            return Task.FromResult((false, default(T)!));
        }

        return AwaitWithTimeout(tcs, worker, limit, op);
    }

    private static async Task<(bool, T)> AwaitWithTimeout<T>(
        TaskCompletionSource<(bool, T)> tcs, Worker worker, TimeSpan limit, string op)
    {
        // Task.Delay is not cancelled when the work wins; it just expires on its own.
        var finished = await Task.WhenAny(tcs.Task, Task.Delay(limit)).ConfigureAwait(false);
        if (ReferenceEquals(finished, tcs.Task))
        {
            return await tcs.Task.ConfigureAwait(false);
        }

        // The work is still running on the thread. Detach and retire the worker; the next
        // call starts a fresh one.
        Log.Warning("ClipboardSta: {Op} did not finish within {Sec:F0} s — abandoning the clipboard thread. Another application is holding the clipboard; ElsaNix continues without it.",
            op, limit.TotalSeconds);
        // Retiring stops new posts but cannot interrupt the running call; the thread ends once
        // that call returns and its queue drains.
        Retire(worker);
        return (false, default!);
    }

    /// <summary>Name of the process currently holding the clipboard, for diagnostics.</summary>
    public static string DescribeHolder()
    {
        try
        {
            // Zero means no window currently has the clipboard open, so there is no holder to
            // name.
            var hwnd = GetOpenClipboardWindow();
            if (hwnd == IntPtr.Zero)
            {
                return "-";
            }
            GetWindowThreadProcessId(hwnd, out var pid);
            string name;
            try
            {
                // The process may have exited between the two lookups; a failed lookup gives "?"
                // rather than losing the window title.
                name = Process.GetProcessById(pid).ProcessName;
            }
            catch
            {
                name = "?";
            }
            var title = new System.Text.StringBuilder(128);
            GetWindowTextW(hwnd, title, title.Capacity);
            return title.Length > 0 ? $"{name} (pid {pid}, \"{title}\")" : $"{name} (pid {pid})";
        }
        catch
        {
            return "?";
        }
    }

    private static Worker Rent(string op)
    {
        lock (Gate)
        {
            // Under Gate so two callers cannot each replace the worker and start two threads.
            var current = _worker;
            if (current is not null)
            {
                var stuck = current.StuckFor(StuckThresholdMs);
                if (stuck is { } info)
                {
                    // A call has been running far longer than any clipboard operation
                    // needs. Queueing onto it would stack latency; give the new work its
                    // own thread and let the old one end when its queue drains.
                    Log.Information("ClipboardSta: worker has been busy {Ms} ms on {StuckOp} — starting a fresh thread for {Op} rather than queueing behind it",
                        info.BusyMs, info.Op, op);
                    // Cleared before retiring so the next line creates the replacement in the same
                    // lock.
                    _worker = null;
                    current.Retire();
                }
            }
            // Work already queued on a retired worker still runs there; only new calls go to the
            // fresh thread.
            return _worker ??= new Worker();
        }
    }

    private static void Retire(Worker worker)
    {
        lock (Gate)
        {
            // Only cleared if still current; Rent may already have replaced this worker, and that
            // replacement must stay.
            if (ReferenceEquals(_worker, worker))
            {
                _worker = null;
            }
        }
        worker.Retire();
    }

    private sealed class Worker
    {
        private readonly BlockingCollection<Action> _queue = new();
        private long _busySince;
        private string? _busyOp;

        public Worker()
        {
            var thread = new Thread(Pump)
            {
                IsBackground = true,
                Name = "ElsaNix-Clipboard-STA",
            };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        public void MarkBusy(string op, long since)
        {
            _busyOp = op;
            // Zero stands for idle, so a start time of exactly zero would read as idle;
            // TickCount64 is milliseconds since boot.
            Volatile.Write(ref _busySince, since);
        }

        public void MarkIdle()
        {
            Volatile.Write(ref _busySince, 0L);
            _busyOp = null;
        }

        /// <summary>Milliseconds the current call has been running, if past the threshold.</summary>
        public (long BusyMs, string Op)? StuckFor(long thresholdMs)
        {
            var since = Volatile.Read(ref _busySince);
            if (since == 0)
            {
                return null;
            }
            var runningMs = Environment.TickCount64 - since;
            // _busyOp is read without a barrier and may already be null or from the next call; "?"
            // covers the null case.
            return runningMs > thresholdMs ? (runningMs, _busyOp ?? "?") : null;
        }

        public bool TryPost(Action action)
        {
            try
            {
                _queue.Add(action);
                return true;
            }
            catch (InvalidOperationException)
            {
                // Add throws InvalidOperationException once CompleteAdding has run, which is how a
                // retired worker refuses work.
                return false;
            }
        }

        public void Retire()
        {
            try
            {
                // A second Retire throws on an already completed collection; the empty catch makes
                // repeated calls harmless.
                _queue.CompleteAdding();
            }
            catch
            {
            }
        }

        private void Pump()
        {
            try
            {
                // The enumeration ends after CompleteAdding once the queue is empty, and the
                // background thread then exits.
                foreach (var action in _queue.GetConsumingEnumerable())
                {
                    try
                    {
                        action();
                    }
                    catch
                    {
                        // The closures guard themselves; nothing should reach here.
                    }
                }
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern IntPtr GetOpenClipboardWindow();

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out int processId);

    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int GetWindowTextW(IntPtr hWnd, System.Text.StringBuilder text, int count);
}
