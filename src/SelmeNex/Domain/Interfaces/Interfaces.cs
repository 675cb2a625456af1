using System;
using System.Diagnostics;
using System.Net;
using System.Reactive;
using System.Reactive.Subjects;
using System.Threading;
using SelmeNex.Domain.Interfaces.Common;

namespace SelmeNex.Domain.Interfaces
{
    /// <summary>
    /// The order in which the parts that live while the browser is up are disposed once it closes.
    /// </summary>
    public enum ReplayComponentType
    {
        Browser,
        OsProhibitionProvider
    }

    public interface IDisposeOnCloseBrowser : IDisposable
    {
        ReplayComponentType ShutdownSequence { get; }
    }

    /// <summary>
    /// Run in Priority order before the exam page is shown; the Title is shown as a status line.
    /// </summary>
    public interface IStartupAction
    {
        string Title { get; }
        string FaileMessage { get; }
        int Priority { get; }
        IObservable<Unit> OnStart { get; }
    }

    public interface IReplayUIThread
    {
        IObservable<Unit> InvokeOnUiThread(string name, Action toInvoke, bool throwOnFailure = false);
        IObservable<T> InvokeOnUiThread<T>(string name, Func<T> toInvoke, bool throwOnFailure = false);
        IObservable<T> InvokeOnUiThread<T>(string name, IObservable<T> toInvoke);
        IObservable<Unit> InvokeOnUiThread(string name, Action toInfo, TimeSpan after);
    }

    public interface IReplayUIFormFactory
    {
        void SetMainWindow(object control);
    }

    public enum AppDialogResult
    {
        Ok,
        Cancel
    }

    public interface IReplayUIDialogFactory
    {
        void SetMainWindow(object control);
        IObservable<string> OpenSaveFile(string suggestedFilename);
        IObservable<string> ShowOpenFile(string filterName, string[] filterExtensions, object parent = null);
        IObservable<AppDialogResult> ShowQuestion(string text, string caption);
        IObservable<Unit> ShowInfo(string text, string caption);
        IObservable<Unit> ShowAlert(string text, string caption);
    }

    public record BatteryStatus(bool? IsCharging, float? Level, int? TimeLeft);

    public interface IBatteryStatusProvider
    {
        IObservable<BatteryStatus> GetStatus();
    }

    public interface IClipboardProvider
    {
        IObservable<Unit> Clean();
        Tuple<string, string> LookupLockingProcess();
    }

    /// <summary>
    /// What the browser host is given to manage the clipboard with.
    /// </summary>
    public interface IClipboardManager : IClipboardProvider
    {
    }

    public class RunningProcess
    {
        public string Name { get; set; }
        public int ProcessId { get; set; }
    }

    public interface IOsProcessProvider
    {
        IObservable<RunningProcess> GetNewProcesses();
        RunningProcess[] GetAllProcesses(CancellationToken ct);
    }

    public interface IProhibitedProcesses
    {
        string[] Exclusions { get; }
    }

    public interface IOsServices
    {
        Process Run(ProcessStartInfo info);
    }

    public interface IReplayAppConsts
    {
        string SplashHtml { get; }
        string IndexHtml { get; }
        string LogoUrl { get; }
        string UserWorkingDirectory { get; }
        float Width { get; }
        float Height { get; }
        string[] args { get; }
    }

    public interface IAppInfoProvider
    {
        string Version { get; }
    }

    public interface ICleanCacheManager
    {
        IObservable<Unit> CleanCache(string url = null);
    }

    /// <summary>
    /// Serves the app's pages until disposed.
    /// </summary>
    public interface IProfileManager : IDisposable
    {
    }

    public interface IStatusForm
    {
        void UpdateStatus(string status);
        void SetVersion(string version);
        IObservable<Unit> ShowError(string message);
    }

    public enum ExitType
    {
        AdminExit
    }

    public interface IBrowserHost
    {
        IObservable<Unit> Init();
        IObservable<Unit> ShowSplashScreen(Func<IStatusForm, IObservable<Unit>> onShow);
        IObservable<ExitType> ShowBrowserForm(string url);
        IObservable<string> NavigateTo(string toUrl);
        IObservable<Unit> MakeFullScreen();
        IObservable<Unit> MakeNormalScreen();
        IDisposable StopFromSleeping();
        IObservable<Unit> ClearCache(string startupUrl);
        void Close(ExitType reason);
        IObservable<ExitType> OnClosed { get; }
        IObservable<string> Console { get; }
        IObservable<string> OnNetworkError { get; }
    }

    /// <summary>
    /// What the page's calls into the app act on.
    /// </summary>
    public interface IBrowserApiHost
    {
        IObservable<string> NavigateTo(string url);
        ISubject<Unit> TerminationRequest { get; }
    }

    public interface IKeyCombinationEventArgs
    {
        KeyCombination Combination { get; }
    }

    public interface IKeyCombinationsProvider
    {
        IObservable<IKeyCombinationEventArgs> OnKeyCombination { get; }
    }

    public record KeyCombination(KeyCode Key, KeyModifiers Modifiers);

    public interface IFilesToCrcProvider
    {
    }

    public interface IFilesToCrcCfg
    {
        string RootPath { get; }
        IFilesToCrcProvider[] CrcProviders { get; }
    }

    public record LockStatus(bool IsLocked);

    public interface ILockedDownBrowserService
    {
        ISubject<LockStatus> Status { get; }
    }

    /// <summary>
    /// The calls that the page can make into the app.
    /// </summary>
    public interface IReplayJsBrowserApi
    {
        void Terminate(IBrowserApiHost host);
    }

    public interface IRequireProxyCredentials
    {
        void SetCredentials(ICredentials credentials);
    }
}

namespace SelmeNex.Domain.Interfaces.Common
{
    public enum KeyModifiers
    {
        None,
        Shift,
        Ctrl,
        Command
    }

    /// <summary>
    /// Letters are named "Key" plus the letter, so a typed character parses to its key.
    /// </summary>
    public enum KeyCode
    {
        KeyA, KeyB, KeyC, KeyD, KeyE, KeyF, KeyG, KeyH, KeyI, KeyJ, KeyK, KeyL, KeyM,
        KeyN, KeyO, KeyP, KeyQ, KeyR, KeyS, KeyT, KeyU, KeyV, KeyW, KeyX, KeyY, KeyZ,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        Q = KeyQ
    }
}

namespace SelmeNex.Domain.Interfaces.Remote
{
    public interface IBrowserApiHostFactory
    {
        IBrowserApiHost Create(string url);
    }
}
