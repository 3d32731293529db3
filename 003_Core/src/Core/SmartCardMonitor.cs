/*
 * Watches smart card readers on a background thread that the constructor starts, and reports cards
 * arriving and leaving to an IClient. Each pass gets a fresh card set from the client and compares
 * readers that hold a card with the previous pass by name. It runs OnAdded and OnRemoved as
 * parallel tasks, waits for all of them, and then blocks until the set goes stale or is canceled.
 * Errors from a pass go to OnError and the loop continues. Stop cancels the monitor, interrupts
 * the current wait and joins the thread.
 */
using Logger;
using ServiceApi;
using SmartCardAdmin;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Core;

public class SmartCardMonitor
{
    public interface IClient
    {
        ICurrentSmartCardSet NewCurrentSmartCardSet();
        void OnAdded(SmartCardReaderName readerName, Atr atr, CancellationToken cancel);
        void OnRemoved(SmartCardReaderName readerName);
        void OnError(Exception ex);
    }

    private readonly IClient _client;
    private readonly Thread _thread;
    private readonly CancellationTokenSource _cancel = new CancellationTokenSource();
    /// <summary>
    /// Holds the set for the running pass so that Stop can cancel its wait; it is disposed and
    /// cleared after every pass.
    /// </summary>
    private ICurrentSmartCardSet _current;

    public SmartCardMonitor(IClient client)
    {
        _client = client;
        _thread = StartBackgroundThread(Run);
        _thread.Start();
    }

    public void Stop()
    {
        // A second call to Stop returns at once.
        if (_cancel.Token.IsCancellationRequested)
            return;
        _cancel.Cancel();
        // This can be null between passes, when no wait is in progress.
        _current?.Cancel();
        // Blocks until Run returns, including any OnAdded or OnRemoved tasks that the current pass
        // is waiting on.
        _thread.Join();
    }

    private static Thread StartBackgroundThread(ThreadStart f)
    {
        return new Thread(f) { IsBackground = true };
    }

    private static Task StartBackgroundTask(Action a)
    {
        return Task.Run(a);
    }

    private class ReaderWithCardComparer : IEqualityComparer<ReaderWithCard>
    {
        public bool Equals(ReaderWithCard a, ReaderWithCard b)
        {
            return HaveSameName(a, b);
        }

        public int GetHashCode(ReaderWithCard r)
        {
            // Hashes by name only, to match Equals; a null name hashes to 0.
            return r.Name?.GetHashCode() ?? 0;
        }
    }

    private static bool HaveSameName(ReaderWithCard a, ReaderWithCard b)
    {
        return a.Name == b.Name;
    }

    public void Run()
    {
        // Starts empty, so the first pass reports every card it finds as added.
        IEnumerable<ReaderWithCard> lastKnown = Array.Empty<ReaderWithCard>();
        while (!_cancel.Token.IsCancellationRequested)
            try
            {
                _current = _client.NewCurrentSmartCardSet();
                // A reader already known is kept even if it turns exclusive, so it is not reported
                // as removed; a new exclusive reader is skipped and logged on every pass.
                List<ReaderWithCard> allWithCards = _current.AllWithCard().Where(r =>
                {
                    if (lastKnown.Any(n => HaveSameName(n, r)))
                        return true;
                    if (r.IsExclusive)
                        Log.Info($"Ignoring reader in exclusive state: {r.Name}");
                    return !r.IsExclusive;
                }).ToList();
                // For example, if the last pass saw {A, B} and this one sees {B, C}, then C is
                // added and A is removed.
                var added = allWithCards.Except(lastKnown, new ReaderWithCardComparer());
                var removed = lastKnown.Except(allWithCards, new ReaderWithCardComparer());
                // This reassignment doesn't affect the pending Except queries, because they
                // already captured the old sequence as arguments.
                lastKnown = allWithCards;
                var tasks = new List<Task>();
                tasks.AddRange(added.Select(a => StartBackgroundTask(() => _client.OnAdded(SmartCardReaderName.FromString(a.Name), new Atr(a.Atr), _cancel.Token))));
                tasks.AddRange(removed.Select(r => StartBackgroundTask(() => _client.OnRemoved(SmartCardReaderName.FromString(r.Name)))));
                // WaitAll wraps handler exceptions in an AggregateException, and the catch below
                // reports each inner exception separately.
                Task.WaitAll(tasks.ToArray());
                // The loop ends when the monitor is canceled or when the wait returns false.
                if (_cancel.Token.IsCancellationRequested || !_current.WaitUntilOldOrCanceled())
                {
                    break;
                }
            }
            catch (AggregateException aggregated)
            {
                foreach (Exception ex in aggregated.InnerExceptions)
                {
                    _client.OnError(ex);
                }
            }
            catch (Exception ex)
            {
                _client.OnError(ex);
            }
            finally
            {
                // Disposes this pass's set whether the pass completed, threw or broke out; a null
                // set, when NewCurrentSmartCardSet threw, is allowed by using.
                using (IDisposable dispose = _current)
                {
                    _current = null;
                }
            }
    }
}
