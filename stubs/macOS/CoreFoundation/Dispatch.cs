// Stand-in for the macOS framework CoreFoundation (Grand Central Dispatch's main queue; served by the stand-in's main thread).
using System;
using System.Diagnostics;
using System.Threading;
using Foundation;

namespace CoreFoundation
{
    /// <summary>A point in time, in nanoseconds. DispatchTime.Now means "now" (0, as DISPATCH_TIME_NOW).</summary>
    public partial struct DispatchTime
    {
        public static readonly DispatchTime Now = new DispatchTime(0UL);
        public static readonly DispatchTime Forever = new DispatchTime(ulong.MaxValue);

        public DispatchTime(ulong nanoseconds) { Nanoseconds = nanoseconds; }

        /// <summary>The time <paramref name="deltaNanoseconds"/> after <paramref name="when"/>.</summary>
        public DispatchTime(DispatchTime when, long deltaNanoseconds)
        {
            var start = when.Nanoseconds == 0 ? Clock() : when.Nanoseconds;
            Nanoseconds = when.Nanoseconds == ulong.MaxValue ? ulong.MaxValue : (ulong)Math.Max(1L, (long)start + deltaNanoseconds);
        }

        public DispatchTime(DispatchTime when, TimeSpan delta) : this(when, delta.Ticks * 100) { }

        public ulong Nanoseconds { get; }

        internal static ulong Clock() => (ulong)(Stopwatch.GetTimestamp() * (1_000_000_000.0 / Stopwatch.Frequency));

        internal TimeSpan FromNow()
        {
            if (Nanoseconds == 0) return TimeSpan.Zero;
            if (Nanoseconds == ulong.MaxValue) return Timeout.InfiniteTimeSpan;
            var now = Clock();
            return Nanoseconds <= now ? TimeSpan.Zero : TimeSpan.FromTicks((long)((Nanoseconds - now) / 100));
        }
    }

    public partial class DispatchObject : NSObject { }

    public partial class DispatchQueue : DispatchObject
    {
        readonly bool main;
        DispatchQueue(string label, bool main) { Label = label; this.main = main; }
        public DispatchQueue(string label) : this(label, false) { }

        /// <summary>The main queue: work runs on the main thread, in order.</summary>
        public static DispatchQueue MainQueue { get; } = new DispatchQueue("com.apple.main-thread", true);

        public static DispatchQueue DefaultGlobalQueue { get; } = new DispatchQueue("com.apple.root.default-qos", false);

        /// <summary>
        /// Every priority gives the same default global queue in this stub, while macOS keeps a
        /// separate global queue for each priority.
        /// </summary>
        public static DispatchQueue GetGlobalQueue(DispatchQueuePriority priority) => DefaultGlobalQueue;

        public string Label { get; }

        public void DispatchAsync(Action action)
        {
            if (action == null) return;
            if (main) MainThread.Post(action);
            else ThreadPool.QueueUserWorkItem(_ => action());
        }

        public void DispatchSync(Action action)
        {
            if (action == null) return;
            if (main) MainThread.Invoke(action);
            else action();
        }

        public void DispatchAfter(DispatchTime when, Action action)
        {
            if (action == null) return;
            var delay = when.FromNow();
            if (delay == Timeout.InfiniteTimeSpan) return;
            if (delay <= TimeSpan.Zero) { DispatchAsync(action); return; }
            System.Threading.Tasks.Task.Delay(delay).ContinueWith(_ => DispatchAsync(action));
        }

        public override string ToString() => Label;
    }

    public enum DispatchQueuePriority
    {
        High = 2,
        Default = 0,
        Low = -2,
        Background = short.MinValue,
    }
}
