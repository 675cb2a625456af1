// Stand-in for the macOS framework CoreFoundation (run loop, CFString and CFArray handles shared with the stand-in's native library).
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using Foundation;

namespace CoreFoundation
{
    public enum CFRunLoopExitReason
    {
        Finished = 1,
        Stopped = 2,
        TimedOut = 3,
        HandledSource = 4,
    }

    public partial class CFRunLoop : NSObject
    {
        readonly bool isMain;
        CFRunLoop(bool isMain) { this.isMain = isMain; }

        public static CFRunLoop Main { get; } = new CFRunLoop(true);

        [ThreadStatic] static CFRunLoop current;

        public static CFRunLoop Current => MainThread.IsMainThread ? Main : (current ??= new CFRunLoop(false));

        /// <summary>
        /// Runs the main run loop for up to <paramref name="seconds"/>: on the main thread it serves queued main-thread
        /// work (returning after the first piece when <paramref name="returnAfterSourceHandled"/>); on any other thread
        /// it only waits.
        /// </summary>
        public CFRunLoopExitReason RunInMode(NSString mode, double seconds, bool returnAfterSourceHandled)
            => RunInMode(mode?.ToString(), seconds, returnAfterSourceHandled);

        public CFRunLoopExitReason RunInMode(string mode, double seconds, bool returnAfterSourceHandled)
        {
            if (isMain && MainThread.IsMainThread)
                return MainThread.Pump(seconds, returnAfterSourceHandled) && returnAfterSourceHandled
                    ? CFRunLoopExitReason.HandledSource
                    : CFRunLoopExitReason.TimedOut;
            if (seconds > 0) Thread.Sleep(TimeSpan.FromSeconds(seconds));
            return CFRunLoopExitReason.TimedOut;
        }
    }

    /// <summary>
    /// A CFString whose Handle is, in this stand-in, a pointer to the string as NUL-terminated UTF-8, kept alive
    /// as long as this object. The stand-in's native library reads handles that way.
    /// </summary>
    public partial class CFString : IDisposable
    {
        readonly string value;
        IntPtr handle;

        public CFString(string str)
        {
            value = str ?? throw new ArgumentNullException(nameof(str));
            handle = Marshal.StringToCoTaskMemUTF8(value);
        }

        public IntPtr Handle => handle;

        public int Length => value.Length;

        public override string ToString() => value;

        public static implicit operator string(CFString s) => s?.value;
        public static implicit operator CFString(string s) => s == null ? null : new CFString(s);

        /// <summary>Reads a CFString handle of this stand-in (NUL-terminated UTF-8).</summary>
        public static string FromHandle(IntPtr handle) => handle == IntPtr.Zero ? null : Marshal.PtrToStringUTF8(handle);

        public void Dispose()
        {
            var h = Interlocked.Exchange(ref handle, IntPtr.Zero);
            if (h != IntPtr.Zero) Marshal.FreeCoTaskMem(h);
            GC.SuppressFinalize(this);
        }

        ~CFString()
        {
            var h = Interlocked.Exchange(ref handle, IntPtr.Zero);
            if (h != IntPtr.Zero) Marshal.FreeCoTaskMem(h);
        }
    }

    public static partial class CFArray
    {
        /// <summary>
        /// Reads a CFArray-of-strings handle as the stand-in's native library makes it: UTF-8 strings, each ended by
        /// a NUL, the list ended by an empty string (a second NUL). Null for a null handle.
        /// </summary>
        public static string[] StringArrayFromHandle(IntPtr handle)
        {
            if (handle == IntPtr.Zero) return null;
            var list = new List<string>();
            var p = handle;
            while (true)
            {
                var s = Marshal.PtrToStringUTF8(p);
                if (string.IsNullOrEmpty(s)) break;
                list.Add(s);
                p += System.Text.Encoding.UTF8.GetByteCount(s) + 1;
            }
            return list.ToArray();
        }
    }
}
