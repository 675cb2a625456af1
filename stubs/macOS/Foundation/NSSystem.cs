// Stand-in for the macOS framework Foundation (process info, notifications, run loop modes, caches, files, AppleScript).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace Foundation
{
    public partial struct NSOperatingSystemVersion
    {
        public nint Major;
        public nint Minor;
        public nint PatchVersion;
        public NSOperatingSystemVersion(nint major, nint minor, nint patchVersion) { Major = major; Minor = minor; PatchVersion = patchVersion; }
        public override string ToString() => $"{Major}.{Minor}.{PatchVersion}";
    }

    [Register("NSProcessInfo", true)]
    public partial class NSProcessInfo : NSObject
    {
        public static NSProcessInfo ProcessInfo { get; } = new NSProcessInfo();

        /// <summary>This machine's OS version (Environment.OSVersion).</summary>
        public NSOperatingSystemVersion OperatingSystemVersion
        {
            get
            {
                var v = Environment.OSVersion.Version;
                return new NSOperatingSystemVersion(Math.Max(0, v.Major), Math.Max(0, v.Minor), Math.Max(0, v.Build));
            }
        }

        public string OperatingSystemVersionString => Environment.OSVersion.VersionString;
        public string ProcessName => Process.GetCurrentProcess().ProcessName;
        public int ProcessIdentifier => Environment.ProcessId;
    }

    [Register("NSNotification", true)]
    public partial class NSNotification : NSObject
    {
        public NSNotification(string name, NSObject obj = null, NSDictionary userInfo = null) { Name = name; Object = obj; UserInfo = userInfo; }
        public string Name { get; }
        public NSObject Object { get; }
        public NSDictionary UserInfo { get; }
        public override string ToString() => Name;
    }

    [Register("NSNotificationCenter", true)]
    public partial class NSNotificationCenter : NSObject
    {
        public static NSNotificationCenter DefaultCenter { get; } = new NSNotificationCenter();

        sealed class Observer : NSObject
        {
            public string Name;
            public NSObject From;
            public Action<NSNotification> Handler;
        }

        readonly List<Observer> observers = new List<Observer>();

        /// <summary>Calls <paramref name="notify"/> for each notification named <paramref name="aName"/> (from <paramref name="fromObject"/>, if given).
        /// The returned token removes the observer with RemoveObserver or Dispose.</summary>
        public NSObject AddObserver(NSString aName, Action<NSNotification> notify, NSObject fromObject = null)
        {
            var o = new Observer { Name = aName?.ToString(), From = fromObject, Handler = notify };
            lock (observers) observers.Add(o);
            return o;
        }

        public void RemoveObserver(NSObject observer)
        {
            lock (observers) observers.RemoveAll(o => ReferenceEquals(o, observer));
        }

        public void PostNotificationName(string aName, NSObject anObject, NSDictionary userInfo = null) =>
            PostNotification(new NSNotification(aName, anObject, userInfo));

        /// <summary>Delivers the notification to its observers, on the calling thread, as macOS does.</summary>
        public void PostNotification(NSNotification notification)
        {
            Observer[] now;
            lock (observers) now = observers.ToArray();
            foreach (var o in now)
            {
                if (o.Name != null && o.Name != notification.Name) continue;
                if (o.From != null && !ReferenceEquals(o.From, notification.Object)) continue;
                o.Handler?.Invoke(notification);
            }
        }
    }

    public enum NSRunLoopMode
    {
        Default = 0,
        Common = 1,
        ConnectionReply = 2,
        ModalPanel = 3,
        EventTracking = 4,
        Other = 1000,
    }

    public static partial class NSRunLoopModeExtensions
    {
        public static NSString GetConstant(this NSRunLoopMode self) => self switch
        {
            NSRunLoopMode.Default => new NSString("kCFRunLoopDefaultMode"),
            NSRunLoopMode.Common => new NSString("kCFRunLoopCommonModes"),
            NSRunLoopMode.ConnectionReply => new NSString("NSConnectionReplyMode"),
            NSRunLoopMode.ModalPanel => new NSString("NSModalPanelRunLoopMode"),
            NSRunLoopMode.EventTracking => new NSString("NSEventTrackingRunLoopMode"),
            _ => null,
        };
    }

    [Register("NSHTTPCookieStorage", true)]
    public partial class NSHttpCookieStorage : NSObject
    {
        public static NSHttpCookieStorage SharedStorage { get; } = new NSHttpCookieStorage();

        /// <summary>
        /// Only logs in this stub; no cookies are removed, unlike macOS.
        /// </summary>
        public void RemoveCookiesSinceDate(NSDate date) =>
            Console.WriteLine($"[host] removed the shared cookie storage's cookies since {date}");
    }

    [Register("NSURLCache", true)]
    public partial class NSUrlCache : NSObject
    {
        public static NSUrlCache SharedCache { get; set; } = new NSUrlCache();

        /// <summary>
        /// Only logs in this stub; the cache is left as it is, unlike macOS.
        /// </summary>
        public void RemoveAllCachedResponses() => Console.WriteLine("[host] removed all cached URL responses");
    }

    /// <summary>Works on the real files of this machine.</summary>
    [Register("NSFileManager", true)]
    public partial class NSFileManager : NSObject
    {
        public static NSFileManager DefaultManager { get; } = new NSFileManager();

        public bool FileExists(string path) => File.Exists(path) || Directory.Exists(path);

        public bool Remove(NSUrl url, out NSError error) => Remove(LocalPath(url), out error);

        public bool Remove(string path, out NSError error)
        {
            error = null;
            try
            {
                if (File.Exists(path)) { File.Delete(path); return true; }
                if (Directory.Exists(path)) { Directory.Delete(path, true); return true; }
                error = FileError(4, $"“{Path.GetFileName(path)}” couldn’t be removed because it doesn’t exist.", path);
                return false;
            }
            catch (Exception e)
            {
                error = FileError(513, $"“{Path.GetFileName(path)}” couldn’t be removed. {e.Message}", path);
                return false;
            }
        }

        public bool Move(NSUrl srcUrl, NSUrl dstUrl, out NSError error) => Move(LocalPath(srcUrl), LocalPath(dstUrl), out error);

        /// <summary>Moves a file or folder; like macOS, it does not move onto an existing item.</summary>
        public bool Move(string srcPath, string dstPath, out NSError error)
        {
            error = null;
            try
            {
                if (srcPath == null || !FileExists(srcPath))
                {
                    error = FileError(4, $"“{Path.GetFileName(srcPath)}” couldn’t be moved because it doesn’t exist.", srcPath);
                    return false;
                }
                if (dstPath == null || FileExists(dstPath))
                {
                    error = FileError(516, $"“{Path.GetFileName(srcPath)}” couldn’t be moved because an item with the same name already exists.", dstPath);
                    return false;
                }
                if (Directory.Exists(srcPath)) Directory.Move(srcPath, dstPath);
                else File.Move(srcPath, dstPath);
                return true;
            }
            catch (Exception e)
            {
                error = FileError(513, $"“{Path.GetFileName(srcPath)}” couldn’t be moved. {e.Message}", dstPath);
                return false;
            }
        }

        static string LocalPath(NSUrl url) => url == null ? null : (url.IsFileUrl ? url.Path : url.ToString());

        static NSError FileError(int code, string text, string path) =>
            new NSError(NSError.CocoaErrorDomain, code, NSDictionary.FromObjectsAndKeys(
                new object[] { text, path ?? "" }, new object[] { "NSLocalizedDescription", "NSFilePath" }));
    }

    [Register("NSAppleEventDescriptor", true)]
    public partial class NSAppleEventDescriptor : NSObject
    {
        internal NSAppleEventDescriptor(string value) { StringValue = value; }
        public string StringValue { get; }
        public override string ToString() => StringValue;
    }

    /// <summary>Runs the `do shell script "…"` form with /bin/sh -c; other AppleScript is refused.</summary>
    [Register("NSAppleScript", true)]
    public partial class NSAppleScript : NSObject
    {
        static readonly Regex doShellScript = new Regex(@"^\s*do\s+shell\s+script\s+""((?:[^""\\]|\\.)*)""\s*$", RegexOptions.Singleline);

        public NSAppleScript(string source) { Source = source; }

        public string Source { get; }

        public NSAppleEventDescriptor ExecuteAndReturnError(out NSDictionary errorInfo)
        {
            errorInfo = null;
            var m = doShellScript.Match(Source ?? "");
            if (!m.Success)
            {
                Console.WriteLine($"[host] AppleScript not run (only `do shell script \"…\"` is understood here): {Source}");
                errorInfo = Error(-2741, "Expected “do shell script \"…\"” (only this form is understood by the stand-in).");
                return null;
            }

            // Each escaped character is kept as itself, so \n becomes n here, whereas AppleScript
            // reads \n and \t in a string as a line feed and a tab.
            var command = Regex.Replace(m.Groups[1].Value, @"\\(.)", "$1");
            Console.WriteLine($"[host] do shell script: {command}");
            try
            {
                var psi = new ProcessStartInfo("/bin/sh")
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    RedirectStandardInput = true,
                    UseShellExecute = false,
                };
                psi.ArgumentList.Add("-c");
                psi.ArgumentList.Add(command);
                using var p = Process.Start(psi);
                p.StandardInput.Close();
                var stderrTask = p.StandardError.ReadToEndAsync();
                var stdout = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                var stderr = stderrTask.Result;
                if (p.ExitCode != 0)
                {
                    errorInfo = Error(p.ExitCode, stderr.Trim().Length > 0 ? stderr.Trim() : $"The command exited with a non-zero status ({p.ExitCode}).");
                    return null;
                }
                return new NSAppleEventDescriptor(stdout.TrimEnd('\n', '\r'));
            }
            catch (Exception e)
            {
                errorInfo = Error(-1, e.Message);
                return null;
            }
        }

        static NSDictionary Error(int number, string message) =>
            NSDictionary.FromObjectsAndKeys(new object[] { message, number }, new object[] { "NSAppleScriptErrorMessage", "NSAppleScriptErrorNumber" });
    }
}
