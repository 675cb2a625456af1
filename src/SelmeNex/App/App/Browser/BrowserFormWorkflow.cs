using System;
using System.Diagnostics;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using Rxns;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Interfaces.Common;
using SelmeNex.Domain.Services.Application;
using SelmeNex.Domain.Services.Application.Remote;

namespace SelmeNex.App.App.Browser
{
    /// <summary>
    /// The exam session: while the exam page is up the Mac is locked down, prohibited apps are ended,
    /// and leaving goes through the app's own exit.
    /// </summary>
    public class BrowserFormWorkflow
    {
        private static readonly KeyCombination _quit = new KeyCombination(KeyCode.Q, KeyModifiers.Command);

        private readonly IBrowserHost _browser;
        private readonly ILockedDownBrowserService _lockdowns;
        private readonly IClipboardProvider _clipboard;
        private readonly ICleanCacheManager _cache;
        private readonly IOsProcessProvider _processes;
        private readonly IProhibitedProcesses _prohibited;
        private readonly IReplayUIDialogFactory _dialogs;
        private readonly IKeyCombinationsProvider _keys;
        private readonly IReplayAppConsts _consts;

        public BrowserFormWorkflow(IBrowserHost browser, ILockedDownBrowserService lockdowns, IClipboardProvider clipboard, ICleanCacheManager cache,
            IOsProcessProvider processes, IProhibitedProcesses prohibited, IReplayUIDialogFactory dialogs, IKeyCombinationsProvider keys, IReplayAppConsts consts)
        {
            _browser = browser;
            _lockdowns = lockdowns;
            _clipboard = clipboard;
            _cache = cache;
            _processes = processes;
            _prohibited = prohibited;
            _dialogs = dialogs;
            _keys = keys;
            _consts = consts;
        }

        /// <summary>
        /// Runs while the exam page is up, until the browser closes.
        /// </summary>
        public IObservable<ExitType> Start(IBrowserApiHost apiHost)
        {
            return Observable.Defer(() =>
            {
                var session = new CompositeDisposable();
                _lockdowns.Status.OnNext(new LockStatus(true));
                session.Add(_browser.MakeFullScreen().Until(e => Logger.LogError("Failed to make full screen", e)));
                session.Add(_browser.StopFromSleeping());
                session.Add(_clipboard.Clean().Until(e => Logger.LogError("Failed to clean clipboard", e)));

                foreach (var process in _processes.GetAllProcesses(CancellationToken.None).Where(IsProhibited))
                    EndProhibited(process);
                session.Add(_processes.GetNewProcesses().Where(IsProhibited).Subscribe(EndProhibited, e => Logger.LogError("Watching apps failed", e)));

                session.Add(_keys.OnKeyCombination.Where(k => k.Combination == _quit).Subscribe(_ => AskToExit()));
                session.Add(_browser.Console.Subscribe(line => Logger.LogInfo(line, "PAGE")));
                session.Add(_browser.OnNetworkError.Subscribe(error => Logger.LogError(error, "NETWORK")));

                return _browser.OnClosed.Finally(session.Dispose);
            });
        }

        /// <summary>
        /// Leaves the exam: the Mac is let go, clipboard and cache are cleaned, the browser closes.
        /// </summary>
        public void AdminAction_Exit()
        {
            Logger.LogInfo("Exiting the exam");
            _browser.MakeNormalScreen()
                .Do(_ => _lockdowns.Status.OnNext(new LockStatus(false)))
                .SelectMany(_ => _clipboard.Clean())
                .SelectMany(_ => _cache.CleanCache(_consts.IndexHtml))
                .Finally(() => _browser.Close(ExitType.AdminExit))
                .Until(e => Logger.LogError("While exiting", e));
        }

        private void AskToExit()
        {
            // Dialogs wait for each other; asked off the main thread, the wait never blocks it.
            Observable.Defer(() => _dialogs.ShowQuestion("Are you sure you want to exit the exam?", "Exit?")).SubscribeOn(TaskPoolScheduler.Default)
                .Do(answer =>
                {
                    if (answer == AppDialogResult.Ok) AdminAction_Exit();
                    else Logger.LogInfo("Exit cancelled, the exam goes on");
                })
                .Until(e => Logger.LogError("Failed to ask to exit", e));
        }

        private bool IsProhibited(RunningProcess process) => process.Name != null && _prohibited.Exclusions.Contains(process.Name);

        private void EndProhibited(RunningProcess process)
        {
            try
            {
                var running = Process.GetProcessById(process.ProcessId);
                if (running.HasExited) return;
                running.Kill();
                Logger.LogInfo($"Ended prohibited app {process.Name} ({process.ProcessId})");
                Observable.Defer(() => _dialogs.ShowInfo($"{process.Name} is not allowed during the exam and was closed.", "App closed")).SubscribeOn(TaskPoolScheduler.Default)
                    .Until(e => Logger.LogError("Failed to tell the user", e));
            }
            catch (ArgumentException)
            {
                // already gone, under its other name
            }
            catch (Exception e)
            {
                Logger.LogError($"Failed to end {process.Name}", e);
            }
        }
    }

    public class LockedDownBrowserService : ILockedDownBrowserService
    {
        public ISubject<LockStatus> Status { get; } = new BehaviorSubject<LockStatus>(new LockStatus(false));
    }

    /// <summary>
    /// The splash page as a status form: status lines and the version go to the page, errors to a dialog.
    /// </summary>
    public class HeadlessSplashScreen : IStatusForm
    {
        private readonly IReplayUIDialogFactory _dialogs;
        private readonly Action<string, string> _onStatus;
        private readonly Action<string> _onVersion;

        public HeadlessSplashScreen(IReplayUIDialogFactory dialogs, Action<string, string> onStatus, Action<string> onVersion)
        {
            _dialogs = dialogs;
            _onStatus = onStatus;
            _onVersion = onVersion;
        }

        public void UpdateStatus(string status) => _onStatus("info", status);

        public void SetVersion(string version) => _onVersion(version);

        public IObservable<Unit> ShowError(string message) => _dialogs.ShowAlert(message, ReplayApp.Name);
    }
}
