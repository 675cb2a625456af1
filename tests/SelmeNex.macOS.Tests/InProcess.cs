/*
 * Wires the program's parts together as the app does, in this process, for tests. The static
 * constructor sets logging, the platform and a main window once, before InProcess is first used.
 * BrowserHost wraps a new web view in a host that shares the Ui scheduler, and Output captures
 * console text while an action runs.
 */
using System;
using System.IO;
using CoreGraphics;
using SelmeNex.AppForms.Eto;
using SelmeNex.Domain.Services.Application.Remote;
using SelmeNex.macOS.App;
using WebKit;

namespace SelmeNex.macOS.Tests
{
    /// <summary>
    /// The program's parts joined as the program joins them, in this process.
    /// </summary>
    public static class InProcess
    {
        public static readonly MacScheduler Ui = new MacScheduler();

        static InProcess()
        {
            ReplayApp.Logger.WriteToDebug();
            ReplayApp.Platform = ReplayPlatform.MacOS;
            // ??= keeps a window set earlier instead of replacing it.
            MacBrowserHost.MainWindow ??= new AppKit.NSWindow();
        }

        public static MacBrowserHost BrowserHost()
        {
            var host = new MacBrowserHost(new ReplayWebView(new CGRect(0, 0, 100, 100), new WKWebViewConfiguration()), new MacReplayConsts(),
                new EtoReplayDialogFactory(Ui), new XamMacReplayDialogFactory(Ui, () => null), Ui);
            host.SetReplay(new macOSCleanCacheManager(), null, Ui, new MacClipboardManager(), null, null);
            return host;
        }

        /// <summary>
        /// What the program and the host print while the action runs, with lockdowns enforced if asked.
        /// </summary>
        public static string Output(Action action, bool enforceLockdowns = false)
        {
            var was = Console.Out;
            var output = new StringWriter();
            // Synchronized because web view callbacks print from other threads; text printed after
            // the console is restored is not captured.
            Console.SetOut(TextWriter.Synchronized(output));
            ReplayApp.DEBUG_EnforceOsLockdowns = enforceLockdowns;
            try
            {
                action();
            }
            finally
            {
                // Runs even if the action throws, so the flag goes back to false and the console
                // is restored for later tests.
                ReplayApp.DEBUG_EnforceOsLockdowns = false;
                Console.SetOut(was);
            }
            return output.ToString();
        }
    }
}
