// Stand-in for the user and macOS: the AppKit commands of the host console (key, quit, close, open, launch, answer).
using System;
using System.Collections.Generic;
using System.Linq;
using Foundation;

namespace AppKit
{
    internal static partial class HostCommands
    {
        internal static void RegisterAll()
        {
            HostConsole.Register("key", "key <char|esc|return|tab|space|f1…f12> [cmd] [ctrl] [alt] [shift]   (a key press)", Key);
            HostConsole.Register("quit", "quit   (Command-Q: the application is asked to terminate)", _ => NSApplication.SharedApplication.Terminate(null));
            HostConsole.Register("close", "close   (the user closes the last window)", _ => Close());
            HostConsole.Register("open", "open <url>   (macOS opens the URL with this app)", Open);
            HostConsole.Register("launch", "launch <bundle id>   (another app starts)", Launch);
            HostConsole.Register("answer", "answer <button number|path|cancel>   (answers the dialog shown first)", Dialogs.Answer);
            HostConsole.Register("help", "help   (this list)", _ => HostConsole.PrintUsage());
        }

        static void Close()
        {
            var window = NSApplication.SharedApplication.DangerousWindows.LastOrDefault();
            if (window == null) Console.WriteLine("[host] no window to close");
            else window.Close();
        }

        static void Open(string[] words)
        {
            if (words.Length != 1) { HostConsole.PrintUsage("usage: open <url>"); return; }
            var d = NSApplication.SharedApplication.Delegate;
            Console.WriteLine($"[host] open {words[0]}");
            if (d == null) Console.WriteLine("[host] no application delegate to open it");
            else d.OpenUrls(NSApplication.SharedApplication, new[] { new NSUrl(words[0]) });
        }

        static void Launch(string[] words)
        {
            if (words.Length != 1) { HostConsole.PrintUsage("usage: launch <bundle id>"); return; }
            NSWorkspace.SharedWorkspace.Launch(words[0]);
        }

        // The US keyboard: virtual key code and the character with Shift.
        static readonly Dictionary<char, (ushort code, char shifted)> keys = new()
        {
            ['a'] = (0, 'A'), ['s'] = (1, 'S'), ['d'] = (2, 'D'), ['f'] = (3, 'F'), ['h'] = (4, 'H'), ['g'] = (5, 'G'),
            ['z'] = (6, 'Z'), ['x'] = (7, 'X'), ['c'] = (8, 'C'), ['v'] = (9, 'V'), ['b'] = (11, 'B'), ['q'] = (12, 'Q'),
            ['w'] = (13, 'W'), ['e'] = (14, 'E'), ['r'] = (15, 'R'), ['y'] = (16, 'Y'), ['t'] = (17, 'T'),
            ['1'] = (18, '!'), ['2'] = (19, '@'), ['3'] = (20, '#'), ['4'] = (21, '$'), ['6'] = (22, '^'), ['5'] = (23, '%'),
            ['='] = (24, '+'), ['9'] = (25, '('), ['7'] = (26, '&'), ['-'] = (27, '_'), ['8'] = (28, '*'), ['0'] = (29, ')'),
            [']'] = (30, '}'), ['o'] = (31, 'O'), ['u'] = (32, 'U'), ['['] = (33, '{'), ['i'] = (34, 'I'), ['p'] = (35, 'P'),
            ['l'] = (37, 'L'), ['j'] = (38, 'J'), ['\''] = (39, '"'), ['k'] = (40, 'K'), [';'] = (41, ':'), ['\\'] = (42, '|'),
            [','] = (43, '<'), ['/'] = (44, '?'), ['n'] = (45, 'N'), ['m'] = (46, 'M'), ['.'] = (47, '>'), ['`'] = (50, '~'),
        };

        // Named keys: virtual key code and the characters macOS gives (function keys: NSF1FunctionKey 0xF704 …).
        static readonly Dictionary<string, (ushort code, string chars)> named = new(StringComparer.OrdinalIgnoreCase)
        {
            ["esc"] = (53, "\u001b"), ["escape"] = (53, "\u001b"), ["return"] = (36, "\r"), ["enter"] = (36, "\r"),
            ["tab"] = (48, "\t"), ["space"] = (49, " "), ["delete"] = (51, "\u007f"),
            ["f1"] = (122, "\uF704"), ["f2"] = (120, "\uF705"), ["f3"] = (99, "\uF706"), ["f4"] = (118, "\uF707"),
            ["f5"] = (96, "\uF708"), ["f6"] = (97, "\uF709"), ["f7"] = (98, "\uF70A"), ["f8"] = (100, "\uF70B"),
            ["f9"] = (101, "\uF70C"), ["f10"] = (109, "\uF70D"), ["f11"] = (103, "\uF70E"), ["f12"] = (111, "\uF70F"),
        };

        /// <summary>Makes the key-down event macOS would make for the words of `key`; null (usage printed) if unknown.</summary>
        internal static NSEvent MakeKeyEvent(string[] words)
        {
            if (words.Length == 0) return null;
            var flags = (NSEventModifierMask)0;
            foreach (var m in words.Skip(1))
            {
                switch (m.ToLowerInvariant())
                {
                    case "cmd": case "command": flags |= NSEventModifierMask.CommandKeyMask; break;
                    case "ctrl": case "control": flags |= NSEventModifierMask.ControlKeyMask; break;
                    case "alt": case "option": case "opt": flags |= NSEventModifierMask.AlternateKeyMask; break;
                    case "shift": flags |= NSEventModifierMask.ShiftKeyMask; break;
                    default: return null;
                }
            }

            var name = words[0];
            ushort code;
            string ignoring, chars;
            if (named.TryGetValue(name, out var n))
            {
                code = n.code;
                ignoring = chars = n.chars;
                if (name.StartsWith("f", StringComparison.OrdinalIgnoreCase) && name.Length > 1)
                    flags |= NSEventModifierMask.FunctionKeyMask;
            }
            else if (name.Length == 1 && keys.TryGetValue(char.ToLowerInvariant(name[0]), out var k))
            {
                if (char.IsUpper(name[0])) flags |= NSEventModifierMask.ShiftKeyMask;
                code = k.code;
                var c = char.ToLowerInvariant(name[0]);
                // charactersIgnoringModifiers ignores every modifier but Shift
                ignoring = (flags.HasFlag(NSEventModifierMask.ShiftKeyMask) ? k.shifted : c).ToString();
                chars = flags.HasFlag(NSEventModifierMask.ControlKeyMask) && c >= 'a' && c <= 'z'
                    ? ((char)(c - 'a' + 1)).ToString()
                    : ignoring;
            }
            else return null;

            return new NSEvent(NSEventType.KeyDown, code, chars, ignoring, flags, NSApplication.SharedApplication.KeyWindow);
        }

        /// <summary>
        /// A key press, delivered as macOS would: the local event monitors first (null from one swallows it); then, while a
        /// dialog is up, the dialog (its accessory view's key equivalents, Return, Escape); else the window's views get
        /// Command/Control key equivalents, and then the window's content view controller gets KeyDown.
        /// </summary>
        static void Key(string[] words)
        {
            var e = MakeKeyEvent(words);
            if (e == null)
            {
                HostConsole.PrintUsage($"unknown key: {string.Join(" ", words)}");
                return;
            }
            e = NSEvent.RunLocalMonitors(e);
            if (e == null)
            {
                Console.WriteLine("[host] key swallowed");
                return;
            }

            var dialog = Dialogs.Current;
            if (dialog != null)
            {
                if (!dialog.Key(e)) Console.WriteLine("[host] beep (the dialog does not take that key)");
                return;
            }

            var window = NSApplication.SharedApplication.KeyWindow;
            if (window == null)
            {
                Console.WriteLine("[host] no window to take the key");
                return;
            }

            if ((e.ModifierFlags & (NSEventModifierMask.CommandKeyMask | NSEventModifierMask.ControlKeyMask)) != 0
                && PerformKeyEquivalent(window.ContentView, e))
                return;

            // Key events go to the content view controller, or else the content view, in this
            // stub; in AppKit the window sends keyDown to its first responder.
            var target = (NSResponder)window.ContentViewController ?? window.ContentView;
            if (target == null) Console.WriteLine("[host] beep (key not handled)");
            else target.KeyDown(e);
        }

        static bool PerformKeyEquivalent(NSView view, NSEvent e)
        {
            if (view == null) return false;
            if (view.PerformKeyEquivalent(e)) return true;
            foreach (var sub in view.Subviews)
                if (PerformKeyEquivalent(sub, e)) return true;
            return false;
        }
    }
}
