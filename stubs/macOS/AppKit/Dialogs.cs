// Stand-in for the macOS framework AppKit (alerts and file panels: printed, answered by the host console's `answer`).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Foundation;

namespace AppKit
{
    public enum NSAlertStyle : ulong
    {
        Warning = 0,
        Informational = 1,
        Critical = 2,
    }

    /// <summary>Responses of modal sessions and panels (macOS's values). Alert buttons answer 1000, 1001, … in order.</summary>
    public enum NSModalResponse : long
    {
        OK = 1,
        Cancel = 0,
        Stop = -1000,
        Abort = -1001,
        Continue = -1002,
    }

    [Register("NSButton", true)]
    public partial class NSButton : NSView
    {
        public NSButton() { }
        public string Title { get; set; } = "";
        public string KeyEquivalent { get; set; } = "";
        public nint Tag { get; set; }
        public override string ToString() => Title;
    }

    /// <summary>A dialog waiting for the host console's `answer`.</summary>
    internal abstract class PendingDialog
    {
        public NSWindow Window;
        public abstract string Name { get; }
        public abstract void Show();
        /// <summary>Handles `answer …`; false if the words are no answer for this dialog (it keeps waiting).</summary>
        public abstract bool Answer(string[] words);
        /// <summary>Ends the dialog with the code (calls back the program).</summary>
        public abstract void End(nint code);
        /// <summary>Handles a key while the dialog is up; true if it was used.</summary>
        public virtual bool Key(NSEvent e) => false;
    }

    /// <summary>The dialogs waiting for an answer, answered in the order they were shown.</summary>
    internal static class Dialogs
    {
        static readonly List<PendingDialog> pending = new List<PendingDialog>();

        public static PendingDialog Current { get { lock (pending) return pending.FirstOrDefault(); } }

        public static void Show(PendingDialog d)
        {
            lock (pending) pending.Add(d);
            d.Show();
            lock (pending) if (pending.Count > 1) Console.WriteLine($"[host]   ({pending.Count - 1} dialog(s) before it wait for an answer first)");
        }

        static bool Remove(PendingDialog d)
        {
            lock (pending) return pending.Remove(d);
        }

        public static void Finish(PendingDialog d, nint code)
        {
            if (!Remove(d)) return;
            Console.WriteLine($"[host] {d.Name} ended with {code}");
            d.End(code);
        }

        /// <summary>Drops a dialog whose window the program closed without an answer.</summary>
        public static void Dismiss(NSWindow window)
        {
            PendingDialog d;
            lock (pending) d = pending.FirstOrDefault(p => ReferenceEquals(p.Window, window));
            if (d != null && Remove(d)) Console.WriteLine($"[host] {d.Name} closed without an answer");
        }

        public static void EndCurrent(nint code)
        {
            var d = Current;
            if (d == null) Console.WriteLine("[host] no modal dialog to stop");
            else Finish(d, code);
        }

        public static void EndSheet(NSWindow sheet, nint code)
        {
            PendingDialog d;
            lock (pending) d = pending.FirstOrDefault(p => ReferenceEquals(p.Window, sheet));
            if (d == null) Console.WriteLine("[host] no sheet shown in that window");
            else Finish(d, code);
        }

        public static void Answer(string[] words)
        {
            var d = Current;
            // A dialog the program is about to show may still sit in the main queue: serve it for up to 5 s.
            var until = DateTime.UtcNow.AddSeconds(5);
            while (d == null && DateTime.UtcNow < until && MainThread.IsMainThread)
            {
                MainThread.Pump(0.05, true);
                d = Current;
            }
            if (d == null)
            {
                Console.WriteLine("[host] no dialog is waiting for an answer");
                return;
            }
            if (!d.Answer(words)) d.Show();
        }

        internal static void Print(string text)
        {
            foreach (var line in (text ?? "").Replace("\r\n", "\n").Split('\n')) Console.WriteLine($"[host]   {line}");
        }
    }

    [Register("NSAlert", true)]
    public partial class NSAlert : NSObject
    {
        readonly List<NSButton> buttons = new List<NSButton>();
        readonly NSPanel window = new NSPanel();
        NSView accessoryView;

        public NSAlert() { }

        public NSAlertStyle AlertStyle { get; set; } = NSAlertStyle.Warning;
        public string MessageText { get; set; } = "";
        public string InformativeText { get; set; } = "";
        public NSWindow Window => window;
        public NSButton[] Buttons => buttons.ToArray();

        public NSView AccessoryView
        {
            get => accessoryView;
            set
            {
                if (accessoryView != null) accessoryView.Window = null;
                accessoryView = value;
                if (value != null) value.Window = window;
            }
        }

        /// <summary>Adds a button, as macOS does: the first gets Return as key equivalent, one titled "Cancel" gets Escape.
        /// Buttons answer 1000, 1001, … in the order they were added.</summary>
        public NSButton AddButton(string title)
        {
            var b = new NSButton { Title = title ?? "", Tag = 1000 + buttons.Count };
            if (buttons.Count == 0) b.KeyEquivalent = "\r";
            else if (title == "Cancel") b.KeyEquivalent = "\u001b";
            else if (title == "Don't Save" || title == "Don’t Save") b.KeyEquivalent = "d";
            buttons.Add(b);
            return b;
        }

        /// <summary>Shows the alert as a sheet on <paramref name="sheetWindow"/>: printed, then ended by the host console's
        /// `answer N` (the Nth button, response 999+N) or by the program (EndSheet/StopModalWithCode).</summary>
        public void BeginSheet(NSWindow sheetWindow, Action<NSModalResponse> onEnded)
        {
            window.IsSheet = sheetWindow != null;
            window.IsVisible = true;
            Dialogs.Show(new PendingAlert(this, onEnded));
        }

        sealed class PendingAlert : PendingDialog
        {
            readonly NSAlert alert;
            readonly Action<NSModalResponse> onEnded;

            public PendingAlert(NSAlert alert, Action<NSModalResponse> onEnded)
            {
                this.alert = alert; this.onEnded = onEnded; Window = alert.window;
                if (alert.buttons.Count == 0) alert.AddButton("OK");
            }

            public override string Name => $"alert \"{alert.MessageText}\"";

            public override void Show()
            {
                Console.WriteLine($"[host] {(alert.window.IsSheet ? "sheet" : "modal")} alert ({alert.AlertStyle}): {alert.MessageText}");
                if (!string.IsNullOrEmpty(alert.InformativeText)) Dialogs.Print(alert.InformativeText);
                Console.WriteLine("[host]   buttons: " + string.Join("  ", alert.buttons.Select((b, i) =>
                    $"{i + 1}) {b.Title}{(b.KeyEquivalent == "\r" ? " [Return]" : b.KeyEquivalent == "\u001b" ? " [Esc]" : "")}")));
                Console.WriteLine("[host]   answer with: answer <button number>");
            }

            public override bool Answer(string[] words)
            {
                if (words.Length == 1 && int.TryParse(words[0], out var n) && n >= 1 && n <= alert.buttons.Count)
                {
                    Dialogs.Finish(this, 1000 + n - 1);
                    return true;
                }
                Console.WriteLine($"[host] {Name} takes a button number 1…{alert.buttons.Count}");
                return false;
            }

            public override void End(nint code)
            {
                alert.window.IsVisible = false;
                onEnded?.Invoke((NSModalResponse)(long)code);
            }

            /// <summary>Keys while the alert is up: its accessory view sees key equivalents first; then Return presses the
            /// button whose key equivalent is Return, Escape the one whose key equivalent is Escape.</summary>
            public override bool Key(NSEvent e)
            {
                if (alert.accessoryView?.PerformKeyEquivalent(e) == true) return true;
                if (Dialogs.Current != this) return true; // the accessory view ended the alert
                var chars = e.CharactersIgnoringModifiers;
                var button = alert.buttons.FindIndex(b => b.KeyEquivalent.Length > 0 && b.KeyEquivalent == chars
                    && (e.ModifierFlags & NSEventModifierMask.DeviceIndependentModifierFlagsMask & ~NSEventModifierMask.FunctionKeyMask) == 0);
                if (button < 0) return false;
                Dialogs.Finish(this, 1000 + button);
                return true;
            }
        }
    }

    [Register("NSSavePanel", true)]
    public partial class NSSavePanel : NSPanel
    {
        public NSSavePanel() { }

        public static NSSavePanel SavePanel => new NSSavePanel();

        public string NameFieldStringValue { get; set; } = "";
        public string RequiredFileType { get; set; }
        public string[] AllowedFileTypes { get; set; }
        public string Message { get; set; }
        public string Prompt { get; set; }
        public bool CanCreateDirectories { get; set; } = true;
        public NSUrl DirectoryUrl { get; set; }

        /// <summary>The chosen file (after OK).</summary>
        public NSUrl Url { get; protected set; }

        /// <summary>Shows the panel: printed, then answered by the host console's `answer &lt;path&gt;` (OK, 1) or `answer cancel` (0).</summary>
        public void Begin(Action<nint> onEnded)
        {
            IsVisible = true;
            Dialogs.Show(new PendingPanel(this, onEnded));
        }

        internal virtual string Describe() =>
            $"save panel{(string.IsNullOrEmpty(Title) ? "" : $" \"{Title}\"")}: name \"{NameFieldStringValue}\"" +
            (string.IsNullOrEmpty(RequiredFileType) ? "" : $", file type \"{RequiredFileType}\"");

        /// <summary>Takes the answered path; false (with a reason printed) if the panel would not allow it.</summary>
        internal virtual bool Accept(string path)
        {
            var folder = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder))
            {
                Console.WriteLine($"[host] the folder {folder} does not exist");
                return false;
            }
            Url = NSUrl.FromFilename(path);
            return true;
        }

        sealed class PendingPanel : PendingDialog
        {
            readonly NSSavePanel panel;
            readonly Action<nint> onEnded;
            public PendingPanel(NSSavePanel panel, Action<nint> onEnded) { this.panel = panel; this.onEnded = onEnded; Window = panel; }

            public override string Name => panel is NSOpenPanel ? "open panel" : "save panel";

            public override void Show()
            {
                Console.WriteLine($"[host] {panel.Describe()}");
                Console.WriteLine("[host]   answer with: answer <path> | answer cancel");
            }

            public override bool Answer(string[] words)
            {
                var text = string.Join(" ", words).Trim();
                if (text.Length == 0)
                {
                    Console.WriteLine($"[host] {Name} takes a path or cancel");
                    return false;
                }
                if (text == "cancel")
                {
                    Dialogs.Finish(this, (nint)(long)NSModalResponse.Cancel);
                    return true;
                }
                if (text == "~" || text.StartsWith("~/"))
                    text = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + text.Substring(1);
                if (!panel.Accept(Path.GetFullPath(text))) return false;
                Dialogs.Finish(this, (nint)(long)NSModalResponse.OK);
                return true;
            }

            public override void End(nint code)
            {
                panel.IsVisible = false;
                Console.WriteLine(code == (nint)(long)NSModalResponse.OK
                    ? $"[host]   chose {(panel is NSOpenPanel o ? string.Join(", ", o.Urls.Select(u => u.Path)) : panel.Url?.Path)}"
                    : "[host]   cancelled");
                onEnded?.Invoke(code);
            }
        }
    }

    [Register("NSOpenPanel", true)]
    public partial class NSOpenPanel : NSSavePanel
    {
        public NSOpenPanel() { }

        public static NSOpenPanel OpenPanel => new NSOpenPanel();

        public bool AllowsMultipleSelection { get; set; }
        public bool CanChooseFiles { get; set; } = true;
        public bool CanChooseDirectories { get; set; }
        public bool ResolvesAliases { get; set; } = true;

        /// <summary>The chosen files (after OK).</summary>
        public NSUrl[] Urls { get; private set; } = Array.Empty<NSUrl>();

        internal override string Describe() =>
            $"open panel{(string.IsNullOrEmpty(Title) ? "" : $" \"{Title}\"")}: " +
            (CanChooseFiles ? "files" : "") + (CanChooseFiles && CanChooseDirectories ? " or " : "") + (CanChooseDirectories ? "folders" : "") +
            (AllowedFileTypes is { Length: > 0 } ? $" of type {string.Join(", ", AllowedFileTypes)}" : "") +
            (AllowsMultipleSelection ? " (several)" : "");

        internal override bool Accept(string path)
        {
            var isFile = File.Exists(path);
            var isFolder = Directory.Exists(path);
            if (!isFile && !isFolder)
            {
                Console.WriteLine($"[host] {path} does not exist");
                return false;
            }
            if (isFile && !CanChooseFiles || isFolder && !CanChooseDirectories)
            {
                Console.WriteLine($"[host] the panel does not allow choosing {path}");
                return false;
            }
            if (isFile && AllowedFileTypes is { Length: > 0 } types &&
                !types.Any(t => path.EndsWith("." + t.TrimStart('.'), StringComparison.OrdinalIgnoreCase)))
            {
                Console.WriteLine($"[host] the panel only allows files of type {string.Join(", ", types)}");
                return false;
            }
            Url = NSUrl.FromFilename(path);
            Urls = new[] { Url };
            return true;
        }
    }
}
