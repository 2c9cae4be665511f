/*
 * Keeps one observer attached to an observable obtained from a factory, passing each value to a
 * handler and, on error or completion, starting a one-shot timer that calls the factory again.
 * Subscribe, the timer callback and Dispose share one lock and a disposed flag, so once Dispose
 * has run, neither a pending retry nor a later one creates a new subscription.
 */
using System;
using System.Threading;
using Velnoren.Iiko.Hosting;

namespace Velnoren.Iiko.Core.Till
{
    /// <summary>
    /// One observer, permanently subscribed, resubscribing to the source if its
    /// stream fails or completes. A resubscription happens five seconds after
    /// the failure.
    /// </summary>
    internal sealed class ResubscribingObserver<T> : IObserver<T>, IDisposable
    {
        private readonly Func<IObservable<T>> _source;
        private readonly Action<T> _onNext;
        private readonly Action<LogLevel, string, Exception> _log;
        private readonly string _name;
        private readonly object _gate = new object();
        private IDisposable _subscription;
        private Timer _retry;
        private bool _disposed;

        public ResubscribingObserver(Func<IObservable<T>> source, Action<T> onNext,
            Action<LogLevel, string, Exception> log, string name)
        {
            _source = source;
            _onNext = onNext;
            _log = log;
            _name = name;
            Subscribe();
        }

        private void Subscribe()
        {
            lock (_gate)
            {
                if (_disposed)
                {
                    return;
                }
                // The factory is called again on every attempt rather than reusing a stored
                // observable.
                _subscription = _source().Subscribe(this);
            }
        }

        public void OnNext(T value)
        {
            try
            {
                _onNext(value);
            }
            catch (Exception ex)
            {
                // Handler exceptions are logged here so they never propagate into the source's
                // OnNext call.
                _log(LogLevel.Error, _name + " handler failed", ex);
            }
        }

        public void OnError(Exception error)
        {
            _log(LogLevel.Warning, _name + " stream failed, resubscribing", error);
            lock (_gate)
            {
                if (_disposed)
                {
                    return;
                }
                // Only one retry is pending at a time: a second failure before the timer fires
                // cancels it and restarts the delay.
                _retry?.Dispose();
                _retry = new Timer(_ => Subscribe(), null, TimeSpan.FromSeconds(5), Timeout.InfiniteTimeSpan);
            }
        }

        public void OnCompleted()
        {
            // Completion is treated as a failure, so it takes the same logged, delayed resubscribe
            // path.
            OnError(new InvalidOperationException("stream completed"));
        }

        public void Dispose()
        {
            lock (_gate)
            {
                // Set under the lock so a timer callback that is already queued finds it and
                // returns without subscribing.
                _disposed = true;
                _retry?.Dispose();
                _subscription?.Dispose();
            }
        }
    }
}
