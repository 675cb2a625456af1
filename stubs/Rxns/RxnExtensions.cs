// Stand-in for the Rxns library, which cannot be had here: written from its callers only, on System.Reactive.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;

namespace Rxns
{
    public static class RxnExtensions
    {
        // ---- observables

        /// Subscribes, ignoring the values. Errors go to onError; without one they are written to standard error.
        public static IDisposable Until<T>(this IObservable<T> source, Action<Exception> onError = null) =>
            source.Subscribe(_ => { }, onError ?? (e => Console.Error.WriteLine($"[Rxns] Until: unhandled error: {e}")));

        /// Runs the action on the scheduler (at once and in order on CurrentThreadScheduler).
        public static IDisposable Run(this IScheduler scheduler, Action action) => scheduler.Schedule(action);

        /// Runs the action once per subscription: after the completion or error has been passed on, or on dispose.
        public static IObservable<T> FinallyR<T>(this IObservable<T> source, Action action) => source.Finally(action);

        /// Blocks until the sequence ends and returns its last value (default when it had none); rethrows its error.
        public static T WaitR<T>(this IObservable<T> source) => source.LastOrDefaultAsync().Wait();

        /// The current value: a BehaviorSubject's Value, otherwise the latest value the source gives synchronously
        /// on subscribe (default when it gives none).
        public static T Value<T>(this IObservable<T> source)
        {
            if (source is BehaviorSubject<T> behavior) return behavior.Value;
            var value = default(T);
            source.Take(1).Subscribe(v => value = v, _ => { }).Dispose();
            return value;
        }

        /// Emits the value and completes.
        public static IObservable<T> ToObservable<T>(this T value) => Observable.Return(value);

        /// Emits Unit when the task has finished and completes (its fault goes to OnError).
        public static IObservable<Unit> ToObservable(this Task task) => TaskObservableExtensions.ToObservable(task);

        /// Bursts: the first item opens a window of the given span (timed on Scheduler.Default); when it closes, the
        /// last item of the window is emitted (one emission per window). On completion a pending item is emitted
        /// first; errors pass at once and drop it.
        public static IObservable<T> BufferFirstLast<T>(this IObservable<T> source, TimeSpan window) =>
            Observable.Create<T>(observer =>
            {
                var o = Observer.Synchronize(observer); // emissions never overlap; items arriving meanwhile only wait for gate
                var gate = new object();
                var hasPending = false;
                var pending = default(T);
                var timer = new SerialDisposable();

                void Flush()
                {
                    T item;
                    lock (gate)
                    {
                        if (!hasPending) return;
                        hasPending = false;
                        item = pending;
                        pending = default;
                    }
                    o.OnNext(item);
                }

                var sub = source.Subscribe(
                    item =>
                    {
                        lock (gate)
                        {
                            pending = item;
                            if (hasPending) return;
                            hasPending = true;
                            timer.Disposable = Scheduler.Default.Schedule(window, Flush);
                        }
                    },
                    e => { lock (gate) hasPending = false; timer.Dispose(); o.OnError(e); },
                    () => { timer.Dispose(); Flush(); o.OnCompleted(); });

                return new CompositeDisposable(sub, timer);
            });

        // ---- disposables

        /// Adds the disposable to the list (disposed later by DisposeAll) and returns it.
        public static T DisposedBy<T>(this T disposable, ICollection<IDisposable> list) where T : IDisposable
        {
            list.Add(disposable);
            return disposable;
        }

        /// Disposes every item (null items are skipped), even when one throws; then throws what was thrown.
        public static void DisposeAll(this IEnumerable<IDisposable> disposables)
        {
            var errors = new List<Exception>();
            foreach (var d in disposables.ToArray())
            {
                try { d?.Dispose(); }
                catch (Exception e) { errors.Add(e); }
            }
            if (errors.Count == 1) throw errors[0];
            if (errors.Count > 1) throw new AggregateException(errors);
        }

        // ---- numbers

        public static TimeSpan Ms(this int milliseconds) => TimeSpan.FromMilliseconds(milliseconds);

        public static TimeSpan Seconds(this int seconds) => TimeSpan.FromSeconds(seconds);

        // ---- strings

        public static bool IsNullOrWhiteSpace(this string value) => string.IsNullOrWhiteSpace(value);

        /// The fallback when the string is null, empty or white space; otherwise the string.
        public static string IsNullOrWhiteSpace(this string value, string fallback) =>
            string.IsNullOrWhiteSpace(value) ? fallback : value;

        /// Second spelling of IsNullOrWhiteSpace().
        public static bool IsNullOrWhitespace(this string value) => value.IsNullOrWhiteSpace();

        /// Equal ignoring case (ordinal); two nulls are equal, null and a string are not.
        public static bool BasicallyEquals(this string value, string other) =>
            string.Equals(value, other, StringComparison.OrdinalIgnoreCase);

        /// Contains ignoring case (ordinal); false when either is null.
        public static bool BasicallyContains(this string value, string part) =>
            value != null && part != null && value.Contains(part, StringComparison.OrdinalIgnoreCase);

        // ---- sequences

        /// True when the sequence is not null and has an item.
        public static bool AnyItems<T>(this IEnumerable<T> items) => items != null && items.Any();

        /// Runs the action on each item in order.
        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items) action(item);
        }
    }
}
