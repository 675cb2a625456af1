/*
 * Runs work on the main dispatch queue and reports the outcome as an observable. Each variant
 * queues its work when subscribed and returns an empty disposable, so unsubscribing does not
 * cancel work already queued. Three variants pass the work through Errors.MonitorTimeout with a
 * one-minute limit and a callback that logs a stall; the delayed one does not.
 */
using CoreFoundation;
using Rxns;
using SelmeNex.App;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Services.Application;
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using static SelmeNex.macOS.App.IMacSystemProfiler;

namespace SelmeNex.macOS.App
{
    public class MacScheduler : IReplayUIThread
    {
        /// <summary>
        /// Limit given to Errors.MonitorTimeout by every monitored variant.
        /// </summary>
        readonly TimeSpan _timeout = TimeSpan.FromMinutes(1);

        public MacScheduler()
        {
        }

        /// <summary>
        /// Emits one Unit then completes after the action ran; an exception that leaves
        /// MonitorTimeout becomes OnError.
        /// </summary>
        public IObservable<Unit> InvokeOnUiThread(string name, Action toInvoke, bool throwOnFailure = false)
        {
            return Rxns.Rxn.Create<Unit>(o =>
            {
                DispatchQueue.MainQueue.DispatchAsync(() =>
                {
                    try
                    {
                        // The disposable from MonitorTimeout is disposed as soon as the call
                        // returns.
                        Errors.MonitorTimeout(name, toInvoke, _timeout, () => Logger.LogDebug("Stalled on " + name, "UIThread"), throwOnFailure)
                        .Dispose();
                        o.OnNext(Unit.Default);
                        o.OnCompleted();
                    }
                    catch (Exception ex)
                    {
                        o.OnError(ex);
                    }
                });

                return Disposable.Empty;
            });
        }

        /// <summary>
        /// Here the try/catch sits inside the monitored action, so an exception from toInvoke
        /// reaches OnError from within the monitor.
        /// </summary>
        public IObservable<T> InvokeOnUiThread<T>(string name, Func<T> toInvoke, bool throwOnFailure = false)
        {
            return Rxns.Rxn.Create<T>(o =>
            {
                DispatchQueue.MainQueue.DispatchAsync(() =>
                      {
                          Errors.MonitorTimeout(name, () =>
                          {
                              try
                              {
                                  o.OnNext(toInvoke());
                                  o.OnCompleted();
                              }
                              catch (Exception ex)
                              {
                                  o.OnError(ex);
                              }
                          }, _timeout, () => Logger.LogDebug("Stalled on " + name, "UIThread"), throwOnFailure).Dispose();
                      });

                return Disposable.Empty;
            });
        }

        /// <summary>
        /// Subscribes the given sequence on the main queue and forwards all its values, errors and
        /// completion to the caller.
        /// </summary>
        public IObservable<T> InvokeOnUiThread<T>(string name, IObservable<T> toInvoke)
        {
            return Rxns.Rxn.Create<T>(o =>
            {
                DispatchQueue.MainQueue.DispatchAsync(() =>
                {
                    try
                    {
                        var actionTimeout = new SingleAssignmentDisposable();
                        // The monitor is disposed when the inner sequence ends, so the stall watch
                        // covers the whole sequence and not only the subscribe call. A sequence that
                        // ends during subscribe disposes the monitor as soon as it is assigned.
                        actionTimeout.Disposable = Errors.MonitorTimeout(name, () => toInvoke.FinallyR(() => actionTimeout?.Dispose()).Subscribe(o), _timeout, () => Logger.LogDebug("Stalled on " + name, "UIThread"), throwOnFailure: true);
                    }
                    catch (Exception ex)
                    {
                        o.OnError(ex);
                    }
                });

                return Disposable.Empty;
            });
        }


        /// <summary>
        /// Runs the action once after the delay without a stall monitor, then emits Unit and
        /// completes.
        /// </summary>
        public IObservable<Unit> InvokeOnUiThread(string name, Action toInvoke, TimeSpan after)
        {
            return Rxns.Rxn.Create<Unit>((o) =>
            {
                // DispatchTime takes nanoseconds; the milliseconds are cut to a whole number
                // before scaling, so 250 ms gives 250,000,000 and 1.5 ms gives 1,000,000.
                DispatchQueue.MainQueue.DispatchAfter(new DispatchTime(DispatchTime.Now, (long)after.TotalMilliseconds * 1000000), () =>
                {
                    try
                    {
                        toInvoke();
                        o.OnNext(Unit.Default);
                        o.OnCompleted();
                    }
                    catch (Exception ex)
                    {
                        o.OnError(ex);
                    }
                });

                return Disposable.Empty;
            });
        }
    }

}
