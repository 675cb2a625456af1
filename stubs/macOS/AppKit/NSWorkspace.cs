// Stand-in for the macOS framework AppKit (workspace and pasteboard). The running applications are only those the host
// console's `launch` started: real, harmless child processes. No other process of this machine is reported or touched.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Foundation;

namespace AppKit
{
    [Register("NSPasteboard", true)]
    public partial class NSPasteboard : NSObject
    {
        nint changeCount;
        NSPasteboard() { }

        public static NSPasteboard GeneralPasteboard { get; } = new NSPasteboard();

        public nint ChangeCount => changeCount;

        /// <summary>Empties the pasteboard; answers the new change count.</summary>
        public nint ClearContents()
        {
            Console.WriteLine("[host] pasteboard cleared");
            return ++changeCount;
        }
    }

    [Register("NSRunningApplication", true)]
    public partial class NSRunningApplication : NSObject
    {
        internal NSRunningApplication(string bundleIdentifier, int pid)
        {
            BundleIdentifier = bundleIdentifier;
            LocalizedName = bundleIdentifier.Split('.').Last();
            ProcessIdentifier = pid;
        }

        public string BundleIdentifier { get; }
        public string LocalizedName { get; }
        public int ProcessIdentifier { get; }
        public bool Terminated { get; internal set; }
        public override string ToString() => $"{BundleIdentifier} ({ProcessIdentifier})";
    }

    [Register("NSWorkspace", true)]
    public partial class NSWorkspace : NSObject
    {
        static readonly Lazy<NSWorkspace> shared = new Lazy<NSWorkspace>(() => new NSWorkspace());
        readonly List<(NSRunningApplication app, Process process)> running = new();
        int exitHookInstalled;

        NSWorkspace() { }

        public static NSWorkspace SharedWorkspace => shared.Value;

        /// <summary>The applications started through the host console (`launch`) that still run.</summary>
        public NSRunningApplication[] RunningApplications
        {
            get { lock (running) return running.Select(r => r.app).ToArray(); }
        }

        /// <summary>Key-value coding of "runningApplications" (what observers with the Initial option get first):
        /// the current list, or null when it is empty.</summary>
        public override NSObject ValueForKey(NSString key)
        {
            if (key?.ToString() != "runningApplications") return base.ValueForKey(key);
            var apps = RunningApplications;
            return apps.Length == 0 ? null : NSArray.FromNSObjects(apps);
        }

        /// <summary>
        /// Starts an application for the host console: a harmless child process that ends when this program ends.
        /// Observers of "runningApplications" get an insertion whose NewValue holds the new app.
        /// </summary>
        internal NSRunningApplication Launch(string bundleIdentifier)
        {
            if (System.Threading.Interlocked.Exchange(ref exitHookInstalled, 1) == 0)
                AppDomain.CurrentDomain.ProcessExit += (_, _) => StopAll();

            var psi = new ProcessStartInfo("/bin/sh") { UseShellExecute = false, RedirectStandardInput = true };
            psi.ArgumentList.Add("-c");
            psi.ArgumentList.Add($"while kill -0 {Environment.ProcessId} 2>/dev/null; do sleep 1; done");
            var process = new Process { StartInfo = psi, EnableRaisingEvents = true };
            process.Start();
            var app = new NSRunningApplication(bundleIdentifier, process.Id);
            process.Exited += (_, _) => MainThread.Post(() => Exited(app));
            lock (running) running.Add((app, process));
            Console.WriteLine($"[host] launched {bundleIdentifier} pid {process.Id}");
            NotifyObservers("runningApplications", NSArray.FromNSObjects(app), null, NSKeyValueChange.Insertion);
            return app;
        }

        void Exited(NSRunningApplication app)
        {
            bool removed;
            lock (running) removed = running.RemoveAll(r => ReferenceEquals(r.app, app)) > 0;
            if (!removed) return;
            app.Terminated = true;
            Console.WriteLine($"[host] {app.BundleIdentifier} exited");
            NotifyObservers("runningApplications", null, NSArray.FromNSObjects(app), NSKeyValueChange.Removal);
        }

        void StopAll()
        {
            (NSRunningApplication app, Process process)[] now;
            lock (running) now = running.ToArray();
            foreach (var r in now)
            {
                try { if (!r.process.HasExited) r.process.Kill(); } catch { }
            }
        }
    }
}
