// Stand-in for the macOS framework AppKit (events and local event monitors; events come from the host console's `key`).
using System;
using System.Collections.Generic;
using Foundation;

namespace AppKit
{
    public enum NSEventType : ulong
    {
        LeftMouseDown = 1,
        LeftMouseUp = 2,
        RightMouseDown = 3,
        RightMouseUp = 4,
        MouseMoved = 5,
        KeyDown = 10,
        KeyUp = 11,
        FlagsChanged = 12,
    }

    [Flags]
    public enum NSEventMask : ulong
    {
        LeftMouseDown = 1UL << 1,
        LeftMouseUp = 1UL << 2,
        RightMouseDown = 1UL << 3,
        RightMouseUp = 1UL << 4,
        MouseMoved = 1UL << 5,
        KeyDown = 1UL << 10,
        KeyUp = 1UL << 11,
        FlagsChanged = 1UL << 12,
        AnyEvent = ulong.MaxValue,
    }

    /// <summary>macOS's modifier mask values.</summary>
    [Flags]
    public enum NSEventModifierMask : ulong
    {
        AlphaShiftKeyMask = 65536,
        ShiftKeyMask = 131072,
        ControlKeyMask = 262144,
        AlternateKeyMask = 524288,
        CommandKeyMask = 1048576,
        NumericPadKeyMask = 2097152,
        HelpKeyMask = 4194304,
        FunctionKeyMask = 8388608,
        DeviceIndependentModifierFlagsMask = 4294901760,
    }

    /// <summary>Key codes of the US keyboard (the ones named by AppKit's NSKey).</summary>
    public enum NSKey : ulong
    {
        A = 0, S = 1, D = 2, F = 3, H = 4, G = 5, Z = 6, X = 7, C = 8, V = 9,
        B = 11, Q = 12, W = 13, E = 14, R = 15, Y = 16, T = 17,
        D1 = 18, D2 = 19, D3 = 20, D4 = 21, D6 = 22, D5 = 23, Equal = 24, D9 = 25, D7 = 26, Minus = 27, D8 = 28, D0 = 29,
        RightBracket = 30, O = 31, U = 32, LeftBracket = 33, I = 34, P = 35, Return = 36, L = 37, J = 38, Quote = 39,
        K = 40, Semicolon = 41, Backslash = 42, Comma = 43, Slash = 44, N = 45, M = 46, Period = 47,
        Tab = 48, Space = 49, Grave = 50, Delete = 51, Escape = 53,
        Command = 55, Shift = 56, CapsLock = 57, Option = 58, Control = 59,
        F5 = 96, F6 = 97, F7 = 98, F3 = 99, F8 = 100, F9 = 101, F11 = 103, F10 = 109, F12 = 111,
        F4 = 118, F2 = 120, F1 = 122,
        LeftArrow = 123, RightArrow = 124, DownArrow = 125, UpArrow = 126,
    }

    [Register("NSEvent", true)]
    public partial class NSEvent : NSObject
    {
        static readonly List<(NSEventMask mask, Func<NSEvent, NSEvent> handler, NSObject token)> localMonitors = new();

        public NSEvent() { }

        internal NSEvent(NSEventType type, ushort keyCode, string characters, string charactersIgnoringModifiers, NSEventModifierMask flags, NSWindow window)
        {
            Type = type; KeyCode = keyCode; Characters = characters; CharactersIgnoringModifiers = charactersIgnoringModifiers;
            ModifierFlags = flags; Window = window; Timestamp = Environment.TickCount64 / 1000.0;
        }

        public NSEventType Type { get; }
        public ushort KeyCode { get; }
        public string Characters { get; }
        public string CharactersIgnoringModifiers { get; }
        public NSEventModifierMask ModifierFlags { get; }
        public NSWindow Window { get; }
        public double Timestamp { get; }
        /// <summary>
        /// Always false in this stub; in AppKit it is true for key events produced by auto-repeat.
        /// </summary>
        public bool IsARepeat => false;

        /// <summary>Installs a monitor for this app's events; returning null from it swallows the event.</summary>
        public static NSObject AddLocalMonitorForEventsMatchingMask(NSEventMask mask, Func<NSEvent, NSEvent> handler)
        {
            var token = new NSObject();
            lock (localMonitors) localMonitors.Add((mask, handler, token));
            return token;
        }

        public static void RemoveMonitor(NSObject eventMonitor)
        {
            lock (localMonitors) localMonitors.RemoveAll(m => ReferenceEquals(m.token, eventMonitor));
        }

        /// <summary>Passes the event through the local monitors in order; null when one swallowed it.</summary>
        internal static NSEvent RunLocalMonitors(NSEvent e)
        {
            (NSEventMask mask, Func<NSEvent, NSEvent> handler, NSObject token)[] now;
            lock (localMonitors) now = localMonitors.ToArray();
            var bit = (NSEventMask)(1UL << (int)e.Type);
            foreach (var m in now)
            {
                if ((m.mask & bit) == 0) continue;
                e = m.handler(e);
                if (e == null) return null;
            }
            return e;
        }

        public override string ToString() =>
            $"NSEvent: type={Type} keyCode={KeyCode} chars=\"{CharactersIgnoringModifiers}\" modifierFlags=0x{(ulong)ModifierFlags:x}";
    }
}
