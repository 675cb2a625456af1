/*
 * Reports the Mac applications that the app treats as running processes, both as a snapshot and as
 * a live stream of launches. The stream watches the shared workspace's "runningApplications" key
 * through key-value observing, and every subscriber shares one watch. Both paths pass each
 * application through ToRunningProcess. That helper drops this app itself and gives two entries
 * per application, one named by bundle identifier and one by localized name, with the same process
 * id.
 */
using AppKit;
using Foundation;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Services.Application;
using Rxns;
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;

namespace SelmeNex.macOS.App
{
    /// <summary>
    /// Defines a <see cref="IOsProcessProvider"/> that is specific to Mac OSX
    /// </summary>
    public class MacProcessProvider : IOsProcessProvider
    {
        /// <summary>
        /// Shared workspace used by both the live stream and the snapshot; being static, one
        /// instance serves every provider.
        /// </summary>
        public static readonly NSWorkspace _workspace = NSWorkspace.SharedWorkspace;

        /// <summary>
        /// Static, so all provider instances share one stream: Publish().RefCount() adds the
        /// observer on the first subscription and removes it when the last subscriber leaves, and
        /// Finally logs at that point.
        /// </summary>
        static IObservable<RunningProcess> _allProcesses =

        Rxn.Create<RunningProcess>(o =>
        {

            // With Initial the callback fires once right away with the current value as well as on
            // each later change; the disposable AddObserver returns becomes the subscription, so
            // unsubscribing removes the observer.
            return _workspace.AddObserver("runningApplications", NSKeyValueObservingOptions.New | NSKeyValueObservingOptions.Initial, c =>
            {

                var a = c?.NewValue as NSArray;

                Logger.LogDebug($"launched {a?.GetItem<NSRunningApplication>(0)?.BundleIdentifier}:{a?.GetItem<NSRunningApplication>(0)?.LocalizedName}");

                // Only the first element of the new-value array is read, so each notification
                // emits for at most one application.
                var app = a?.GetItem<NSRunningApplication>(0);
                if (app != null)
                {
                    // Each application yields zero or two items, so a single launch can emit two
                    // RunningProcess values in a row.
                    foreach (var item in ToRunningProcess(app))
                    {
                        o.OnNext(item);
                    }
                }


            });
        })
        .Delay(TimeSpan.FromMilliseconds(15))
        .Publish()
        .RefCount()
        .Finally(() => Logger.LogDebug("No longer detecting running applications", nameof(MacProcessProvider)));

        public IObservable<RunningProcess> GetNewProcesses()
            => _allProcesses;

        /// <summary>
        /// Synchronous snapshot of all running applications, each expanded to its two entries; the
        /// token is not consulted.
        /// </summary>
        public RunningProcess[] GetAllProcesses(CancellationToken ct)
        {
            return _workspace.RunningApplications.SelectMany(ToRunningProcess).ToArray();
        }

        /// <summary>
        /// Returns the given sequence unchanged, so no filtering happens on this platform.
        /// </summary>
        public IObservable<RunningProcess> GetMyProcesses(IObservable<RunningProcess> processes)
        {
            return processes;
        }

        static RunningProcess[] ToRunningProcess(NSRunningApplication app)
        {
            // Comparing against the main bundle's identifier keeps this app out of every result.
            if (app == null || app.BundleIdentifier.BasicallyEquals(NSBundle.MainBundle.BundleIdentifier))
                return new RunningProcess[] { };

            // The two entries differ only in Name, so a match by either bundle identifier or
            // display name sees the same process id.
            return new RunningProcess[] { new RunningProcess
                {
                    Name = app?.BundleIdentifier,
                    ProcessId = app.ProcessIdentifier
                },
                new RunningProcess
                {
                    Name = app.LocalizedName,
                    ProcessId = app.ProcessIdentifier
                }
            };
        }
    }
}
