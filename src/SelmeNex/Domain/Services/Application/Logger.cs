using System;
using System.Reactive.Linq;
using SelmeNex.Domain.Services.Application.Remote;

namespace SelmeNex.Domain.Services.Application
{
    /// <summary>
    /// The app's log. Lines reach standard output once WriteToDebug has been called.
    /// </summary>
    public class ReplayLogger
    {
        private volatile bool _toDebug;
        private readonly object _gate = new object();

        public void WriteToDebug()
        {
            _toDebug = true;
        }

        public void LogDebug(string message, object context = null) => Write("DEBUG", message, context);

        public void LogInfo(string message, object context = null) => Write("INFO", message, context);

        public void LogError(string message, object error = null) => Write("ERROR", message, error);

        /// <summary>
        /// Subscribes, logging an error instead of throwing it.
        /// </summary>
        public IDisposable CatchAndLogErrors<T>(IObservable<T> source, string context = null)
        {
            return source.Subscribe(_ => { }, e => LogError(context ?? "Unhandled error", e));
        }

        private void Write(string level, string message, object context)
        {
            if (!_toDebug) return;

            lock (_gate)
            {
                Console.Out.WriteLine($"{DateTime.Now:HH:mm:ss.fff} [{level}] {message}{(context == null ? "" : $" [{context}]")}");
                Console.Out.Flush();
            }
        }
    }

    /// <summary>
    /// The same calls as ReplayApp.Logger, for code that logs without an instance.
    /// </summary>
    public static class Logger
    {
        public static void LogDebug(string message, object context = null) => ReplayApp.Logger.LogDebug(message, context);

        public static void LogInfo(string message, object context = null) => ReplayApp.Logger.LogInfo(message, context);

        public static void LogError(string message, object error = null) => ReplayApp.Logger.LogError(message, error);

        public static IDisposable CatchAndLogErrors<T>(this IObservable<T> source) => ReplayApp.Logger.CatchAndLogErrors(source);
    }

    public static class Errors
    {
        /// <summary>
        /// Runs the action, calling onStall if the returned watch is not disposed within the timeout.
        /// A failure of the action is thrown on when throwOnFailure is set, else logged.
        /// </summary>
        public static IDisposable MonitorTimeout(string name, Action action, TimeSpan timeout, Action onStall, bool throwOnFailure)
        {
            var watch = Observable.Timer(timeout).Subscribe(_ => onStall());
            try
            {
                action();
            }
            catch (Exception e)
            {
                watch.Dispose();
                if (throwOnFailure) throw;
                Logger.LogError($"{name} failed", e);
            }
            return watch;
        }
    }
}
