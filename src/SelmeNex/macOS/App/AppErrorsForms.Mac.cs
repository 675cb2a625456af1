/*
 * Shows macOS file panels and alert sheets as observables. Each file panel is built on the UI
 * thread and pushes the chosen URL, or null on cancel, and then completes. Question, info and
 * alert dialogs first take a one-permit semaphore, so only one such dialog is pending at a time.
 * Each then builds an XamMacMessageBox and gives the permit back when its sequence ends.
 * XamMacMessageBox turns its settings into an NSAlert, and MacNative.Run shows that alert as a
 * sheet on the window that SetMainWindow stored. A response of 1000, from the first button,
 * becomes Ok and any other response becomes Cancel.
 */
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Xamarin.Forms;

using AppKit;
using Foundation;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Services.Application;

using Rxns;

namespace SelmeNex.macOS.App;

public class XamMacReplayDialogFactory : IReplayUIDialogFactory
{
    private readonly IReplayUIThread _ui;
    /// <summary>
    /// One permit shared by ShowQuestion, ShowInfo and ShowAlert. The open and save panels never
    /// take it.
    /// </summary>
    private readonly SemaphoreSlim   _oneModalAtATime;
    /// <summary>
    /// Parent window for every alert sheet. Only SetMainWindow assigns it, so it stays null until
    /// that is called.
    /// </summary>
    private NSWindow                 _mainWindow;

    private readonly Func<IBrowserHost> _host;

    public XamMacReplayDialogFactory(IReplayUIThread ui, Func<IBrowserHost> host)
    {
        _ui = ui;
        _host = host;
        _oneModalAtATime = new SemaphoreSlim(1);
    }

    public void Init(string[] args)
    {
    }

    public IObservable<string> OpenSaveFile(string suggestedFilename)
    {
        return _ui.InvokeOnUiThread("ShowFile", Rxn.Create<string>(o =>
        {
            // ScreenSaver level puts the panel above normal app windows. A name like "report.txt"
            // gives the name field "report" and required type "txt". "a.b.c" gives "a" and "c". A
            // name with no dot requires no type. A blank name falls back to a new Guid and type "dat".
            var saveAs = new NSSavePanel
            {
                Level = NSWindowLevel.ScreenSaver,
                NameFieldStringValue = (suggestedFilename.IsNullOrWhiteSpace($"{Guid.NewGuid()}")).Split('.').First(),
                RequiredFileType = (suggestedFilename.IsNullOrWhiteSpace(".dat").Split('.').Skip(1).LastOrDefault()),
            };

            // Begin shows the panel and calls back with the response code. Code 0 is taken as
            // cancel and yields null. Any other code yields the panel's URL as a string, so there
            // is exactly one value before completion.
            saveAs.Begin((r) =>
            {
                if (r == 0)
                {
                    o.OnNext(null);
                }
                else
                {
                    o.OnNext(saveAs.Url?.ToString());
                }

                o.OnCompleted();
            });

            // Disposing the subscription leaves the panel open, and its callback still pushes to
            // the observer.
            return Disposable.Empty;
        }));
    }

    public void SetMainWindow(object control)
    {
        // The cast throws if the control passed in is not an NSWindow.
        _mainWindow = (NSWindow)control;
    }

    public IObservable<AppDialogResult> ShowQuestion(string text, string caption)
    {
        // The permit is asked for here, at call time, without blocking the caller; the sheet shows
        // once it is granted. It is given back only when the FinallyR callback runs, so every
        // returned sequence must be subscribed and allowed to finish.
        return _oneModalAtATime.WaitAsync().ToObservable().SelectMany(_ =>
            _ui.InvokeOnUiThread("ShowQ", Rxn.Create<AppDialogResult>(o =>
            {
                var msg = new XamMacMessageBox
                {
                    Text    = text,
                    Caption = caption,
                    Buttons = Eto.Forms.MessageBoxButtons.YesNo,
                    Type    = NSAlertStyle.Informational
                };

                // ShowDialog gives a sequence with a single value. Subscribing the outer observer
                // to it forwards the result and the completion, and that subscription is what a
                // disposal here cancels.
                var result = msg.ShowDialog(_mainWindow, _ui);
                return result.Do(_ => Logger.LogDebug("modal finished question")).Subscribe(o);
            }))).FinallyR(() =>
            {
                _oneModalAtATime.Release();
            });
    }

    public IObservable<Unit> ShowInfo(string text, string caption)
    {
        // Follows the same permit pattern as ShowQuestion, but DfrCreate defers building the box
        // until subscription. There is only an OK button, and the result is mapped to Unit, so
        // callers learn only that the dialog closed.
        return _oneModalAtATime.WaitAsync().ToObservable().SelectMany(_ =>
            _ui.InvokeOnUiThread("ShowInfo", Rxn.DfrCreate<AppDialogResult>(() =>
            {
                var msg = new XamMacMessageBox
                {
                    Text    = text,
                    Caption = caption,
                    Buttons = Eto.Forms.MessageBoxButtons.OK,
                    Type    = NSAlertStyle.Informational
                };

                return msg.ShowDialog(_mainWindow, _ui);
            }))).Select(_ => Unit.Default).FinallyR(() =>
            {
                _oneModalAtATime.Release();
            });
    }

    public IObservable<Unit> ShowAlert(string text, string caption)
    {
        // Same as ShowInfo, but with the Critical alert style.
        return _oneModalAtATime.WaitAsync().ToObservable().SelectMany(_ =>
            _ui.InvokeOnUiThread("ShowAlert", Rxn.DfrCreate<AppDialogResult>(() =>
            {
                var msg = new XamMacMessageBox
                {
                    Text    = text,
                    Caption = caption,
                    Buttons = Eto.Forms.MessageBoxButtons.OK,
                    Type    = NSAlertStyle.Critical
                };

                return msg.ShowDialog(_mainWindow, _ui);
            }))).Select(_ => Unit.Default).FinallyR(() =>
            {
                _oneModalAtATime.Release();
            });
    }
    
    public IObservable<Unit> DismissAlert()
    {
        Logger.LogDebug("Dismiss Alert not implemented yet");
        // Completes at once with a single Unit and closes nothing.
        return Unit.Default.ToObservable();
    }

    public IObservable<string> ShowOpenFile(string filterName, string[] filterExtensions, object parent)
    {
        return _ui.InvokeOnUiThread("ShowFile", Rxn.Create<string>(o =>
        {
            var openDialog = new NSOpenPanel
            {
                AllowsMultipleSelection = false,
                AllowedFileTypes        = filterExtensions,
                CanChooseFiles          = true,
                CanChooseDirectories    = false,
                Level                   = NSWindowLevel.ScreenSaver
            };

            openDialog.Begin((r) =>
            {
                // A cancel (0) or an empty selection yields a single null. Otherwise each selected
                // URL is pushed, and because multiple selection is off that is at most one.
                if (r == 0 || !openDialog.Urls.AnyItems())
                {
                    o.OnNext(null);
                }
                else
                {
                    openDialog.Urls.ForEach((u) =>
                    {
                        // Interpolation gives the URL's ToString form, the same form OpenSaveFile
                        // returns.
                        o.OnNext($"{u}");
                    });
                }
                o.OnCompleted();
            });

            return Disposable.Empty;
        }));
    }
}


/// <summary>
/// Bridges NSAlert sheets into observables. AlertDidEnd is exported under an Objective-C selector
/// and ends the application's modal loop with the code it receives.
/// </summary>
public class MacNative : NSObject
{
    [Export("alertDidEnd:returnCode:contextInfo:")]
    public void AlertDidEnd(NSAlert alert, int returnCode, nint contextInfo)
    {
        NSApplication.SharedApplication.StopModalWithCode(returnCode);
    }

    public static IObservable<NSModalResponse> Run(NSAlert view, NSWindow parent, IReplayUIThread uIThread)
    {
        return Rxn.Create<NSModalResponse>(o =>
        {
            NSApplication.SharedApplication.InvokeOnMainThread(() =>
            {
                // The sheet is begun on the main thread. Its completion handler hops back to the
                // main thread before pushing, so subscribers get the response there.
                view.BeginSheet(parent, r =>
                {
                    NSApplication.SharedApplication.InvokeOnMainThread(() =>
                    {
                        try
                        {
                            o.OnNext(r);
                            o.OnCompleted();
                        }
                        catch (Exception e)
                        {
                            // An exception thrown by a subscriber during OnNext or OnCompleted is
                            // logged and swallowed. The finally block closes the alert window
                            // either way.
                            Logger.LogError($"while running modal styling for lockdowns", e);
                        }
                        finally
                        {
                            view.Window?.Close();
                        }
                    });
                });
            });

            // Disposing the subscription does not dismiss a sheet that is showing.
            return Disposable.Empty;
        });
    }
}

/// <summary>
/// Holds dialog options that are read once, when ShowDialog builds the NSAlert.
/// </summary>
public class XamMacMessageBox
{
    public string                   Text          { get; set; }
    public string                   Caption       { get; set; }
    public NSAlertStyle             Type          { get; set; }
    public Eto.Forms.MessageBoxButtons        Buttons       { get; set; }
    public Eto.Forms.MessageBoxDefaultButton  DefaultButton { get; set; }

    public IObservable<AppDialogResult> ShowDialog(NSWindow parent, IReplayUIThread uIThread)
    {
        var alert = new NSAlert();
        AddButtons(alert);
        alert.AlertStyle = Type;
        // Null caption or text become empty strings before they reach the alert.
        alert.MessageText = Caption ?? string.Empty;
        alert.InformativeText = Text ?? string.Empty;

        // NSAlert numbers responses by the order buttons were added: 1000, then 1001, then 1002.
        // Only the first button (OK or Yes) maps to Ok. For example, No (1001), or Escape through
        // CancelView with code 1001, maps to Cancel. FirstAsync keeps only the first response.
        return MacNative
              .Run(alert, parent, uIThread)
              .Select(ret => (int)ret == 1000 ? AppDialogResult.Ok : AppDialogResult.Cancel)
              .FirstAsync();
    }

    private string OkButton
    {
        get { return "OK"; }
    }

    private string CancelButton
    {
        get { return "Cancel"; }
    }

    private string YesButton
    {
        get { return "Yes"; }
    }

    private string NoButton
    {
        get { return "No"; }
    }

    /// <summary>
    /// Button order sets the response codes. OKCancel gives OK 1000 and Cancel 1001, while
    /// YesNoCancel gives Yes 1000, Cancel 1001 and No 1002. DefaultButton values not listed in a
    /// case leave NSAlert's own key equivalents in place.
    /// </summary>
    private void AddButtons(NSAlert alert)
    {
        NSButton ok, cancel, yes, no;
        switch (Buttons)
        {
            case (Eto.Forms.MessageBoxButtons.OK):
                alert.AddButton(OkButton);
                break;
            case (Eto.Forms.MessageBoxButtons.OKCancel):
                ok = alert.AddButton(OkButton);
                cancel = alert.AddButton(CancelButton);
                switch(DefaultButton)
                {
                    case (Eto.Forms.MessageBoxDefaultButton.Default):
                    case (Eto.Forms.MessageBoxDefaultButton.Cancel):
                        // Clearing OK's key equivalent and giving Return ("\r") to Cancel makes
                        // Return choose Cancel. OK still gets keyboard focus through SetResponder,
                        // and Escape reports 1001.
                        ok.KeyEquivalent = string.Empty;
                        cancel.KeyEquivalent = "\r";
                        SetResponder(alert, ok);
                        SetCancelCode(alert, 1001);
                        break;
                }
                break;
            case (Eto.Forms.MessageBoxButtons.YesNo):
                yes = alert.AddButton(YesButton);
                no = alert.AddButton(NoButton);
                switch(DefaultButton)
                {
                    case (Eto.Forms.MessageBoxDefaultButton.Default):
                    case (Eto.Forms.MessageBoxDefaultButton.No):
                        yes.KeyEquivalent = string.Empty;
                        no.KeyEquivalent = "\r";
                        SetResponder(alert, yes);
                        SetCancelCode(alert, 1001);
                        break;
                }
                break;
            case (Eto.Forms.MessageBoxButtons.YesNoCancel):
                yes = alert.AddButton(YesButton);
                cancel = alert.AddButton(CancelButton);
                no = alert.AddButton(NoButton);
                switch(DefaultButton)
                {
                    case (Eto.Forms.MessageBoxDefaultButton.Cancel):
                    case (Eto.Forms.MessageBoxDefaultButton.Default):
                        yes.KeyEquivalent = string.Empty;
                        cancel.KeyEquivalent = "\r";
                        SetResponder(alert, yes);
                        SetCancelCode(alert, 1001);
                        break;
                    // With No as the default, Return picks No (1002). No CancelView is attached,
                    // so Escape keeps NSAlert's own handling.
                    case (Eto.Forms.MessageBoxDefaultButton.No):
                        yes.KeyEquivalent = string.Empty;
                        no.KeyEquivalent = "\r";
                        SetResponder(alert, yes);
                        break;
                }
                break;
        }
    }

    private static void SetResponder(NSAlert alert, NSButton button)
    {
        alert.Window.MakeFirstResponder(button);
    }

    private static void SetCancelCode(NSAlert alert, int code)
    {
        // Setting the CancelView as the accessory view places it in the alert's view tree, where
        // it gets key equivalents.
        alert.AccessoryView = new CancelView { Code = code };
    }

    /// <summary>
    /// An empty view that turns Escape with no modifiers, or Command-period, into ending the sheet
    /// or stopping the modal loop with Code.
    /// </summary>
    class CancelView : NSView
    {
        public int Code { get; set; }

        public override bool PerformKeyEquivalent(NSEvent theEvent)
        {
            var eventchar = theEvent.CharactersIgnoringModifiers;
            var flags = theEvent.ModifierFlags & NSEventModifierMask.DeviceIndependentModifierFlagsMask;
            var commandPeriod = flags.HasFlag(NSEventModifierMask.CommandKeyMask);
            // && binds tighter than ||.
            if (flags == 0 && theEvent.KeyCode == (ushort)NSKey.Escape || (commandPeriod && eventchar == "."))
            {
                // A sheet is ended through EndSheet, so the completion handler in MacNative.Run
                // receives Code. A window run modally is stopped with Code instead.
                if (Window.IsSheet)
                {
                    NSApplication.SharedApplication.EndSheet(Window, Code);
                }
                else
                {
                    NSApplication.SharedApplication.StopModalWithCode(Code);
                }
            }
            // The base result is returned even after ending, so this override itself never reports
            // the key as handled.
            return base.PerformKeyEquivalent(theEvent);
        }
    }
}
