using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;

namespace Common.Util;

/// <summary>
/// Rx operators the view models use to pace their streams.
/// </summary>
public static class ObservableExtensions
{
    /// <summary>
    /// Hands values to the observer on <paramref name="scheduler"/> (the task pool when null), keeping
    /// at most the newest <paramref name="count"/> while the observer is still busy; older waiting
    /// values are dropped. Errors and completion follow the pending values; with
    /// <paramref name="deliverPendingOnCompleted"/> false, values still waiting at completion are dropped.
    /// </summary>
    public static IObservable<T> Latest<T>(this IObservable<T> source, int count, IScheduler scheduler = null, bool deliverPendingOnCompleted = true)
    {
        if (count < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(count));
        }

        scheduler ??= TaskPoolScheduler.Default;
        return Observable.Create<T>(observer =>
        {
            var gate = new object();
            var pending = new Queue<T>();
            var isDraining = false;
            Action<IObserver<T>> terminal = null;
            var cancel = new BooleanDisposable();

            void Drain()
            {
                while (!cancel.IsDisposed)
                {
                    T item;
                    lock (gate)
                    {
                        if (pending.Count == 0)
                        {
                            isDraining = false;
                            var end = terminal;
                            terminal = null;
                            end?.Invoke(observer);
                            return;
                        }

                        item = pending.Dequeue();
                    }

                    observer.OnNext(item);
                }
            }

            void Enqueue(Action change)
            {
                lock (gate)
                {
                    change();
                    if (isDraining)
                    {
                        return;
                    }

                    isDraining = true;
                }

                scheduler.Schedule(Drain);
            }

            var subscription = source.Subscribe(
                value => Enqueue(() =>
                {
                    pending.Enqueue(value);
                    while (pending.Count > count)
                    {
                        pending.Dequeue();
                    }
                }),
                error => Enqueue(() => terminal = o => o.OnError(error)),
                () => Enqueue(() =>
                {
                    if (!deliverPendingOnCompleted)
                    {
                        pending.Clear();
                    }

                    terminal = o => o.OnCompleted();
                }));
            return new CompositeDisposable(subscription, cancel);
        });
    }

    /// <summary>
    /// Passes each value on and repeats the last one every <paramref name="interval"/> until the next
    /// value arrives; ends with the source.
    /// </summary>
    public static IObservable<T> RepeatLastValueDuringSilence<T>(this IObservable<T> source, TimeSpan interval)
    {
        return source.Publish(shared => shared
            .Select(value => Observable.Interval(interval).Select(_ => value).StartWith(value))
            .Switch()
            .TakeUntil(shared.LastOrDefaultAsync()));
    }
}
