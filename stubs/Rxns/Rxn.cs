// Stand-in for the Rxns library, which cannot be had here: written from its callers only, on System.Reactive.
using System;
using System.Diagnostics;
using System.IO;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Rxns
{
    public static class Rxn
    {
        /// <summary>Pause between an error and the resubscription in MakeReliable.</summary>
        static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(1);

        /// Runs the action on each subscription, then emits Unit and completes; its exception goes to OnError.
        public static IObservable<Unit> Create(Action action) =>
            Create(() => { action(); return Unit.Default; });

        /// Runs the function on each subscription, emits its value and completes; its exception goes to OnError.
        public static IObservable<T> Create<T>(Func<T> func) =>
            Observable.Create<T>(o =>
            {
                T value;
                try { value = func(); }
                catch (Exception e) { o.OnError(e); return Disposable.Empty; }
                o.OnNext(value);
                o.OnCompleted();
                return Disposable.Empty;
            });

        /// Flattens: on each subscription calls the function and subscribes to the observable it returns.
        public static IObservable<T> Create<T>(Func<IObservable<T>> func) => Observable.Defer(func);

        /// Like Observable.Create; an exception thrown by subscribe goes to OnError, a null result means nothing to dispose.
        public static IObservable<T> Create<T>(Func<IObserver<T>, IDisposable> subscribe) =>
            Observable.Create<T>(o =>
            {
                try { return subscribe(o) ?? Disposable.Empty; }
                catch (Exception e) { o.OnError(e); return Disposable.Empty; }
            });

        /// Runs "command args" through /bin/sh -c on each subscription. Each line of stdout/stderr (with its
        /// trailing "\n", if it had one) goes to onOutput/onError, never two at once. Emits the exit code once the
        /// process has ended and both streams are read, then completes; a non-zero code is not an error. Disposing
        /// before the end kills the process.
        public static IObservable<int> Create(string command, string args, Action<string> onOutput, Action<string> onError) =>
            Observable.Create<int>(o =>
            {
                var psi = new ProcessStartInfo("/bin/sh")
                {
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                };
                psi.ArgumentList.Add("-c");
                psi.ArgumentList.Add(string.IsNullOrEmpty(args) ? command : command + " " + args);

                Process process;
                try { process = Process.Start(psi); }
                catch (Exception e) { o.OnError(e); return Disposable.Empty; }
                process.StandardInput.Close(); // the command gets no input but its own (a here-document)

                var gate = new object();
                var stopped = 0;
                void Fail(Exception e)
                {
                    if (Interlocked.Exchange(ref stopped, 1) == 0) { Kill(process); o.OnError(e); }
                }
                Action<string> Serialised(Action<string> callback) => line =>
                {
                    if (callback == null || Volatile.Read(ref stopped) == 1) return;
                    try { lock (gate) callback(line); }
                    catch (Exception e) { Fail(e); }
                };

                var stdout = Task.Run(() => ReadLines(process.StandardOutput, Serialised(onOutput)));
                var stderr = Task.Run(() => ReadLines(process.StandardError, Serialised(onError)));
                Task.Run(async () =>
                {
                    try
                    {
                        await Task.WhenAll(stdout, stderr).ConfigureAwait(false);
                        await process.WaitForExitAsync().ConfigureAwait(false);
                        if (Interlocked.Exchange(ref stopped, 1) != 0) return;
                        o.OnNext(process.ExitCode);
                        o.OnCompleted();
                    }
                    catch (Exception e) { Fail(e); }
                    finally { process.Dispose(); }
                });

                return Disposable.Create(() =>
                {
                    if (Interlocked.Exchange(ref stopped, 1) == 0) Kill(process);
                });
            });

        static void ReadLines(StreamReader reader, Action<string> onLine)
        {
            var buffer = new char[4096];
            var line = new StringBuilder();
            int read;
            while ((read = reader.Read(buffer, 0, buffer.Length)) > 0)
            {
                for (var i = 0; i < read; i++)
                {
                    line.Append(buffer[i]);
                    if (buffer[i] != '\n') continue;
                    onLine(line.ToString());
                    line.Clear();
                }
            }
            if (line.Length > 0) onLine(line.ToString());
        }

        static void Kill(Process process)
        {
            try { if (!process.HasExited) process.Kill(entireProcessTree: true); }
            catch (InvalidOperationException) { } // already gone
        }

        /// Deferred: calls the function on each subscription (on the scheduler, when one is given) and emits its
        /// value; its exception goes to OnError, or, with swallowErrors, just completes the sequence.
        public static IObservable<T> DfrCreate<T>(Func<T> func, IScheduler scheduler, bool swallowErrors)
        {
            var created = Create(func);
            if (scheduler != null) created = created.SubscribeOn(scheduler);
            return swallowErrors ? created.Catch(Observable.Empty<T>()) : created;
        }

        /// Deferred: calls the function on each subscription and subscribes to the observable it returns.
        public static IObservable<T> DfrCreate<T>(Func<IObservable<T>> func) => Observable.Defer(func);

        /// A timer on the scheduler (default: Scheduler.Default): emits after the delay, then every delay again,
        /// unless once is true, in which case it emits once and completes.
        public static IObservable<Unit> Then(TimeSpan after, bool once = false, IScheduler scheduler = null)
        {
            scheduler ??= Scheduler.Default;
            var timer = once ? Observable.Timer(after, scheduler) : Observable.Timer(after, after, scheduler);
            return timer.Select(_ => Unit.Default);
        }

        /// Subscribes to what the factory returns; after an error it tells onError, waits a second and subscribes
        /// to a fresh one, for as long as it is subscribed. Completes when a subscription completes.
        public static IObservable<T> MakeReliable<T>(Func<IObservable<T>> factory, Action<Exception> onError) =>
            Observable.Defer(factory)
                .Catch<T, Exception>(e =>
                {
                    onError?.Invoke(e);
                    return Observable.Timer(RetryDelay).SelectMany(_ => Observable.Throw<T>(e));
                })
                .Retry();
    }

    /// <summary>Blocking helpers (ReplayApp.Rxnx).</summary>
    public class Rxnx
    {
        /// Blocks the calling thread for the span.
        public void SpinWait(TimeSpan span) => Thread.Sleep(span);
    }
}
