// Stand-in for the macOS main thread and its run loop (the work AppKit's main loop would serve).
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Foundation
{
    /// <summary>
    /// The one "main" thread of the stand-in. NSApplication.Main makes its calling thread the main one.
    /// Until then (or in tests, where Main is never called) a dedicated background thread named "main"
    /// serves the queued work.
    /// </summary>
    internal static class MainThread
    {
        static readonly BlockingCollection<Action> queue = new BlockingCollection<Action>(new ConcurrentQueue<Action>());
        static readonly object gate = new object();
        static Thread mainThread;
        static Thread backgroundMain;
        static volatile bool ownedByApplication;

        public static bool IsMainThread
        {
            get { lock (gate) return mainThread != null && Thread.CurrentThread == mainThread; }
        }

        /// <summary>Starts the background "main" thread if no thread serves the queue yet.</summary>
        static void EnsureServed()
        {
            lock (gate)
            {
                if (mainThread != null) return;
                var t = new Thread(BackgroundLoop) { IsBackground = true, Name = "main" };
                backgroundMain = t;
                mainThread = t;
                t.Start();
            }
        }

        static void BackgroundLoop()
        {
            while (!ownedByApplication)
            {
                if (queue.TryTake(out var work, 50)) RunWork(work);
            }
        }

        /// <summary>NSApplication.Main calls this: from now on the calling thread is the main thread.</summary>
        public static void TakeOver()
        {
            lock (gate)
            {
                ownedByApplication = true;
                mainThread = Thread.CurrentThread;
            }
        }

        /// <summary>Serves queued work on the calling (main) thread until <paramref name="stop"/> says so.</summary>
        public static void Serve(Func<bool> stop)
        {
            while (!stop())
            {
                if (queue.TryTake(out var work, 50)) RunWork(work);
            }
        }

        /// <summary>Runs queued work on the calling thread for up to <paramref name="seconds"/>. Returns true if any ran.</summary>
        public static bool Pump(double seconds, bool returnAfterSourceHandled)
        {
            var until = DateTime.UtcNow + TimeSpan.FromSeconds(Math.Max(0, seconds));
            var ran = false;
            while (true)
            {
                var left = until - DateTime.UtcNow;
                if (left < TimeSpan.Zero) left = TimeSpan.Zero;
                if (queue.TryTake(out var work, left))
                {
                    RunWork(work);
                    ran = true;
                    if (returnAfterSourceHandled) return true;
                }
                else return ran;
            }
        }

        static void RunWork(Action work)
        {
            try { work(); }
            catch (Exception e)
            {
                Console.WriteLine($"[host] unhandled exception on the main thread: {e}");
            }
        }

        /// <summary>Queues work for the main thread.</summary>
        public static void Post(Action work)
        {
            if (work == null) return;
            EnsureServed();
            queue.Add(work);
        }

        /// <summary>Runs work on the main thread and waits for it; inline when already there. Exceptions reach the caller.</summary>
        public static void Invoke(Action work)
        {
            if (work == null) return;
            EnsureServed();
            if (IsMainThread) { work(); return; }
            Exception error = null;
            using var done = new ManualResetEventSlim();
            queue.Add(() =>
            {
                try { work(); }
                catch (Exception e) { error = e; }
                finally { done.Set(); }
            });
            done.Wait();
            if (error != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
        }
    }
}
