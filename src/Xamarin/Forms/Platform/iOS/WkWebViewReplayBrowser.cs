/*
 * Hosts the app's browser in a WKWebView and turns WebKit callbacks into Rx streams. The browser's
 * constructor installs navigation and UI delegates, passing itself to the navigation one, and
 * SendNavigated pushes load results into the loading, address and error subjects. NavigateTo
 * serializes loads with a one-permit semaphore and finishes when loading next turns false, while
 * ExecuteScript runs JavaScript on the UI thread. Network throttling runs pfctl and dnctl through
 * sudo, on macOS only. The download delegate stores each download under a temporary path before
 * asking where to save it, and the UI delegate answers file-open panels with a dialog.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using Autofac;
using Foundation;
using SelmeNex.App.App.Browser;
using SelmeNex.App.Helpers;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Interfaces.Remote;
using SelmeNex.Domain.Services.Application;
using SelmeNex.Domain.Services.Application.Remote;
using SelmeNex.Domain.Services.Browser;
using Rxns;
using WebKit;

namespace Xamarin.Forms.Platform.iOS;

public class WkWebViewReplayBrowser : IBrowserHost {  
  
  public readonly IReplayAppConsts _replayAppConsts;
  public static Func<string, IObservable<string>> ExecuteScriptOverride = null;
  public WKWebView _webView;
   private  Action<IBrowserApiHost> _onReady;
   public JSFixZoomHack _zoomHack;
  protected ICleanCacheManager _cleanCache;
  protected IClipboardManager _clipboardManager;
  protected IProfileManager _profileManager;
  protected IReplayUIThread _uiThread;
  protected IBrowserApiHost _browserApiHost;
  public IObservable<string> OnNetworkError => _errors.Select(e => e.ToString());
  /// <summary>
  /// Starts at an empty string, so subscribers read "" until the first successful navigation, and
  /// each later subscriber gets the latest address at once.
  /// </summary>
  public readonly ISubject<string> _address = new BehaviorSubject<string>("");
  public readonly ISubject<ExitType> _onClosed = new System.Reactive.Subjects.Subject<ExitType>();
  public readonly ISubject<Exception> _errors = new System.Reactive.Subjects.Subject<Exception>();
  /// <summary>
  /// A plain Subject keeps no value, so a subscriber only sees loads that end after it subscribes;
  /// NavigateTo relies on subscribing before it starts the load.
  /// </summary>
  public readonly ISubject<bool> _isLoading = new System.Reactive.Subjects.Subject<bool>();
  protected readonly List<IDisposable> _disposables = new();
  /// <summary>
  /// One permit, so only one NavigateTo is in flight at a time; the permit is returned when that
  /// navigation's result observable finishes.
  /// </summary>
  private readonly SemaphoreSlim _singleThread = new SemaphoreSlim(1);

  [Preserve(Conditional = true)]
  public WkWebViewReplayBrowser(WKWebView webView, IReplayAppConsts replayAppConsts, IReplayUIDialogFactory dialogs) {
    _webView = webView;
    _replayAppConsts = replayAppConsts;


    webView.NavigationDelegate = new WkWebViewReplayNavigationDelegate(this, dialogs, replayAppConsts);
    webView.UIDelegate = new WkWebViewReplayUIDelgate(dialogs);

  }

  /// <summary>
  /// Stores the dependencies that the constructor does not receive; calling it again replaces them
  /// all.
  /// </summary>
  public void SetReplay(ICleanCacheManager cleanCache, IProfileManager profile, IReplayUIThread uiThread, IClipboardManager clipboardManager, Action<IBrowserApiHost> onReady, JSFixZoomHack zoomHack) {
    _profileManager = profile;
    _zoomHack = zoomHack;
    _uiThread = uiThread;
    _onReady = onReady;
    _cleanCache = cleanCache;
    _clipboardManager = clipboardManager;
  }

  /// <summary>
  /// Static and buffering one value, so the single ready signal reaches every instance and
  /// subscribers that arrive after it fired.
  /// </summary>
  private static ReplaySubject<Unit> _isReady = new(1);
  public static void HostIsReady() {
    // Sets onceOnly from 0 to 1 atomically; only the first caller sees 0 and emits, and any later
    // call, from any thread, does nothing.
    int originalValue = Interlocked.CompareExchange(ref onceOnly, 1, 0);
    if (originalValue == 0) {
      _isReady.OnNext(Unit.Default);
      _isReady.OnCompleted();
    }
  }
  private static int onceOnly = 0;
  public IObservable<Unit> Init() {
    // Creates or reuses the API host at the splash page, takes its first value and passes it to
    // the onReady callback.
    return Create(_replayAppConsts.SplashHtml, ReplayAppBridge.ReplayContainer.Resolve<IBrowserApiHostFactory>(), _profileManager).FirstAsync().Select(apiHost => { _onReady?.Invoke(apiHost); return Unit.Default; });
  }

  public virtual IObservable<Unit> MakeFullScreen() { return Unit.Default.ToObservable(); }
  public virtual IDisposable BlackoutOtherScreens() { return Disposable.Empty; }
  public virtual IDisposable RestoreFromBlackout() { return Disposable.Empty; }
  public virtual IObservable<Unit> MakeNormalScreen() { return Unit.Default.ToObservable(); }
  public virtual IDisposable SetTopMost(bool isTop) { return Disposable.Empty;}
  public IObservable<bool> IsInForeground() {
    return true.ToObservable();
  }

  public virtual IObservable<Unit> BlackoutScreen() { return Unit.Default.ToObservable(); }
  public virtual IDisposable StopFromSleeping() { 
    return Disposable.Empty; }

  /// <summary>
  /// Every result first marks loading as finished, which lets a pending NavigateTo complete even
  /// when the load failed.
  /// </summary>
  public void SendNavigated(WebNavigatedEventArgs e) {
    Logger.LogDebug("page load ended", this); 
    
    _isLoading.OnNext(false);
    switch (e.Result) {
      case  WebNavigationResult.Success:
        Logger.LogInfo("Navigated to: " + e.Url);
        CurrentThreadScheduler.Instance.Run(() => { _address.OnNext(e.Url); });
        break;
      case  WebNavigationResult.Failure:
        var error = "Failed while loading: " + e.Url;
        Logger.LogError(error);
        // Errors go out as exceptions; OnNetworkError turns them into their ToString text.
        CurrentThreadScheduler.Instance.Run(() => { _errors.OnNext(new Exception(error)); });
        break;
      default:
        Logger.LogDebug($"Unknown navigation code returned {e.Result}");
        break;
    }
  }

  public IObservable<ExitType> OnClosed => _onClosed;
  public IObservable<bool> IsLoading => _isLoading;
  public IObservable<string> Address => _address;
  public IObservable<string> Console => _console;
  
  /// <summary>
  /// Static, so every browser instance shares one console stream through the Console property.
  /// </summary>
  public readonly static ISubject<string> _console = new System.Reactive.Subjects.Subject<string>();
 

  public virtual void Dispose() {
     // Clearing after disposal keeps a second Dispose from disposing the same resources again.
     _disposables.DisposeAll();
    _disposables.Clear();
  }

  public IDisposable ShowDevTools() {
    Logger.LogDebug("Refer to Replay documentation on how to view devtools on each platform");
    return Disposable.Empty;
  }

  public IObservable<Unit> ClearCache(string startupUrl) {
    return _cleanCache.CleanCache(startupUrl);
  }

  public IDisposable Reload(bool shouldClearCache) {
    // The bool is lowercased because C# prints "True", which JavaScript does not accept as a
    // literal; true gives "window.location.reload(true);".
    return Logger.CatchAndLogErrors(ExecuteScript($"window.location.reload({shouldClearCache.ToString().ToLowerInvariant()});"));
  }

    public IObservable<Unit> SetZoomLevel(double percentage) {
    Logger.LogDebug("zooming not implemented yet for Xamarin");
    return Unit.Default.ToObservable();
  }

  public void Init(string[] args) {
  }

  public IObservable<Unit> ShowSplashScreen(Func<IStatusForm, IObservable<Unit>> onShow) {
    return Rxn.DfrCreate(() => onShow.Invoke(AttachStatusToPage()));
  }
  /// <summary>
  /// Once a host exists, later calls only navigate it to the new URL and return that same host; the
  /// first call builds the host through the factory, stores it, then navigates.
  /// </summary>
  public IObservable<IBrowserApiHost> Create(string url, IBrowserApiHostFactory host, IProfileManager profile) {
    if (_browserApiHost != null) {
      return _browserApiHost.NavigateTo(url).Select(_ => _browserApiHost);
    }
    return Rxn.Create(() => {
      Logger.LogInfo("Starting browser at "+url);
      return host.Create(url);
    }).SelectMany(browserApiHost => {
      _browserApiHost = browserApiHost;
      return browserApiHost.NavigateTo(url).Select(_ => browserApiHost);
    });
  }

  /// <summary>
  /// Navigates, registers the current API host in the container as an externally owned single
  /// instance, then runs the browser workflow on it.
  /// </summary>
  public IObservable<ExitType> ShowBrowserForm(string url) {
    return NavigateTo(url)
      .Select(_ => _browserApiHost)
      .Select(apiHost => {
        ReplayAppBridge.UpdateContainer(cb => cb.Register(_ => apiHost)
          .AsImplementedInterfaces().SingleInstance().ExternallyOwned());
        return apiHost;
      })
      .SelectMany(apiHost => {
        List<IDisposable> resources = new List<IDisposable>();
        var browserWorkflow = ReplayAppBridge.ReplayContainer.Resolve<BrowserFormWorkflow>();
        // A termination request from the host triggers the workflow's exit action; this
        // subscription is kept in resources so it ends with the workflow.
        Logger.CatchAndLogErrors(apiHost.TerminationRequest.BufferFirstLast(TimeSpan.FromSeconds(1))
          .Do(_ => browserWorkflow.AdminAction_Exit())).DisposedBy(resources);
        // Nulling the list after disposal means a repeated finally does not dispose the
        // subscription twice.
        var show = browserWorkflow.Start(apiHost).FinallyR(() => { resources?.DisposeAll(); resources = null;
        });

        return show;
      });
  }

  public IObservable<Unit> ShowShutdownScreen(Func<IStatusForm, IObservable<Unit>> onShow) {
    // Shows the shutdown modal in the page, waits one second, then gives onShow a status form
    // bound to the page.
    return Rxn.Create<Unit>(o => ExecuteScript(ReplayBrowserJsApiBridge.ShowShutdownModal(_replayAppConsts.LogoUrl)).Delay(TimeSpan.FromSeconds(1)).SelectMany(_ => onShow.Invoke(AttachStatusToPage())).Subscribe(o));
  }

  /// <summary>
  /// Each status update becomes a call to window.__rstatus in the page; type "info" with status
  /// "Loading" runs window.__rstatus('info', 'status', 'Loading');.
  /// </summary>
  private IStatusForm AttachStatusToPage() {
    return new HeadlessSplashScreen(ReplayAppBridge.ReplayContainer.Resolve<IReplayUIDialogFactory>(),
      (type, status) => {
        try {
          Logger.CatchAndLogErrors(ExecuteScript($"window.__rstatus('{type}', 'status', '{status}');"));
        } catch (Exception e) {
          Logger.LogDebug(status, "SPLASH NOT READY YET");
        }
      }, (version) => {
        try {
          Logger.LogDebug("set verison on splash screen", "todo");
        } catch (Exception e) {
        }
      });

  }

   /// <summary>
   /// Order matters: take the semaphore, subscribe to the next loading=false, then issue the
   /// request, so a load that ends quickly is still caught. The result is toUrl whether the page
   /// loaded or failed.
   /// </summary>
   public IObservable<string> NavigateTo(string toUrl) {
     Action unlock=null;
     return _singleThread.WaitAsync().ToObservable().SelectMany(_=> {
      // Buffers the one result, so the later FirstAsync still gets it if loading ended before that
      // subscription.
      var o = new ReplaySubject<string>(1);
      // The navigation ends when the page has loaded or failed to.
      _isLoading.FirstAsync(loading => !loading).Select(_ => toUrl).Subscribe(o);
      return Rxn.DfrCreate(() => {
        return Rxn.Create(() => {  _webView.LoadRequest(new NSUrlRequest(new NSUrl(toUrl))); })
          .SelectMany(__ => o.FirstAsync()
          .FinallyR(unlock??= () => {
            Logger.LogDebug("done navigation");
            _singleThread.Release();
          }));
      });
    });
  }


  /// <summary>
  /// Evaluates on the UI thread; the callback emits the result's text, or "" when WebKit reports an
  /// error or returns null, then completes. A failure to dispatch is sent as OnError.
  /// </summary>
  public IObservable<string> ExecuteScript(string script) {
    return Rxn.Create<string>(o => {
      return _uiThread.InvokeOnUiThread("JS",() => {
        _webView.EvaluateJavaScript(script,(r, e) => {
          o.OnNext(e == null && r != null ? r.ToString() : "");
          o.OnCompleted();
        });
      }).Until(e1 => o.OnError(e1));
    });
  }

  /// <summary>
  /// Completes the close stream after the reason, so subscribers get one exit reason and later
  /// reasons are not delivered.
  /// </summary>
  public void Close(ExitType reason) {
    Logger.LogDebug("iOS Close");
    _onClosed.OnNext(reason);
    _onClosed.OnCompleted();
  }


  /// <summary>
  /// Only macOS runs the commands; elsewhere it logs and returns an empty disposable. Disposing the
  /// result turns the firewall off and flushes the dummynet pipes.
  /// </summary>
  public IDisposable SetNetworkThrottling(bool offline = false, int latency = 0, int download = 0, int upload = 0)
  {
    if (ReplayApp.Platform != ReplayPlatform.MacOS)
    {
      Logger.LogDebug("Network throttling not supported on iOS devices");
      return Disposable.Empty;
    }
    
    Logger.LogDebug($"Setting network throttling - offline: {offline}, latency: {latency}ms, download: {download}Kbit/s, upload: {upload}Kbit/s");
    
    // With offline false this first removes earlier throttling, so the bandwidth rules below start
    // from a cleared state.
    HandleNetworkThrottlingOfflineIf(offline);
    
    HandleNetworkThrottlingBandwidthIf(download, upload, latency);
    
    // Return a disposable that resets throttling when disposed
    return Disposable.Create(() =>
    {
      RemoveNetworkThrottling();
    });
  }
  
  private void HandleNetworkThrottlingOfflineIf(bool offline)
  {
    if (offline)
    {
      // Enable PF firewall to block ALL traffic
      Logger.CatchAndLogErrors(Sudo("/sbin/pfctl", "-e"));
      // Loads a ruleset that drops all traffic, after the line above enabled the packet filter.
      Logger.CatchAndLogErrors(Sudo("/sbin/pfctl", "-f - <<EOF\nblock drop all\nEOF"));
      Logger.LogDebug("Network offline enabled (system-wide)");
      return;
    }

      // Disable PF firewall
      RemoveNetworkThrottling();
  }

  private void HandleNetworkThrottlingBandwidthIf(int download, int upload, int latency)
  {
    if(download > 0 || upload > 0 || latency > 0)// Configure dummynet for bandwidth and latency throttling
    {
      // download 1000 with latency 50 gives "bw 1000Kbit/s delay 50"; with latency 0 the delay
      // part is left out. Upload goes to pipe 2.
      var bwDownload = $"bw {download}Kbit/s {(latency > 0 ? $"delay {latency}" : "")}";
      var bwUpload = $"bw {upload}Kbit/s";
      Logger.CatchAndLogErrors(Sudo("/usr/sbin/dnctl", "pipe 1 config " + bwDownload));
      Logger.CatchAndLogErrors(Sudo("/usr/sbin/dnctl", "pipe 2 config " + bwUpload));
      
      // Add rules to direct all traffic through dummynet pipes
      Logger.CatchAndLogErrors(Sudo("/usr/sbin/dnctl", $"add 1 pipe 1 ip from any to any out"));
      Logger.CatchAndLogErrors(Sudo("/usr/sbin/dnctl", $"add 2 pipe 2 ip from any to any in"));
      Logger.LogDebug("Network throttling enabled (system-wide)");
    }
  }

  private void RemoveNetworkThrottling()
  {
    Logger.CatchAndLogErrors(Sudo("/sbin/pfctl", "-d"));
    Logger.CatchAndLogErrors(Sudo("/usr/sbin/dnctl", "-q flush"));
    Logger.LogDebug("Network throttling disabled");
  }

  /// <summary>
  /// Runs the given tool through sudo with the arguments joined by one space, logging standard
  /// output as debug and errors as errors; callers wrap each call in CatchAndLogErrors.
  /// </summary>
  private IObservable<Unit> Sudo(string command, string args) => Rxn.Create("/usr/bin/sudo", command + " " + args, output => { Logger.LogDebug(output); }, error => { Logger.LogError(command + " error: " + error); }).Select(_ => Unit.Default);
}

/// <summary>
/// Holds one temp path and suggested name at a time, so each new download overwrites the previous
/// download's values.
/// </summary>
public class ReplayWkDownloadDelegate : WKDownloadDelegate
{
  private IReplayUIDialogFactory _dialogs;
  private IReplayAppConsts _consts;
  private string _tempDownloadToAppDir;
  private  string _suggestedName;

  public ReplayWkDownloadDelegate(IReplayUIDialogFactory dialogs, IReplayAppConsts consts) {
    _consts = consts;
    _dialogs = dialogs;
  }

  /// <summary>
  /// Each download gets a new GUID-named path under the user working directory; the suggested name
  /// is kept for the save dialog later.
  /// </summary>
  public override void DecideDestination(WKDownload download, NSUrlResponse response, string suggestedFilename, Action<NSUrl> completionHandler)
  {
    Logger.LogInfo($"Download starting {response.Url}");
    
    // Directory where replay files can be stored for this user
     _tempDownloadToAppDir =
      Path.Combine(_consts.UserWorkingDirectory, Guid.NewGuid().ToString());

    _suggestedName = suggestedFilename;
    // With a fresh GUID path nothing normally exists there, so the existence check makes this a
    // no-op.
    DeleteDownload(_tempDownloadToAppDir);
    
    completionHandler(NSUrl.FromFilename(_tempDownloadToAppDir));
  }

  private void DeleteDownload(string file) {
    if (!File.Exists(file))
    {
      return;
    }
    Logger.LogInfo("Removing existing download @ "+file);
    File.Delete(file);
  }

  public override void DidFail(WKDownload download, NSError error, NSData resumeData)
  {
    Logger.LogError($"Download failed {error}");
  }

  /// <summary>
  /// Asks where to save, using the suggested name. An empty choice is logged; on macOS the temp
  /// file is moved to the chosen URL; on other platforms the step is logged as shared.
  /// </summary>
  public override void DidFinish(WKDownload download)
  {
    Logger.LogInfo("Download finished");
    _dialogs.OpenSaveFile(_suggestedName)
      .Do(choosenFile =>
      {
        if (choosenFile.IsNullOrWhitespace())
        {
          Logger.LogInfo("File not shared");
        }
        else if (ReplayApp.Platform == ReplayPlatform.MacOS)
        {
          var saveTo = NSUrl.FromString(choosenFile);
          var manager = new NSFileManager();

          // Clears any existing file at the target first; this error is not checked, so a missing
          // target does not stop the move.
          manager.Remove(saveTo, out var err);
          manager.Move(NSUrl.FromFilename(_tempDownloadToAppDir), saveTo, out var err2);
          if (err2 != null)
          {
            // The download stays where it is, so the file is not lost.
            Logger.LogError($"Failed to copy file: {err2}");
            return;
          }
          
          
          Logger.LogInfo("File Saved to "+(choosenFile));
        }
        else
        {
          Logger.LogInfo("File Shared");
        }

        // Runs on every branch but a failed move. After a successful move the file is gone, and the
        // existence check turns this into a no-op.
        DeleteDownload(_tempDownloadToAppDir);
      })
      .Until(e => Logger.LogError("failed to save as", e));
  }
} 


public class WkWebViewReplayUIDelgate : WKUIDelegate {
  private readonly IReplayUIDialogFactory _dialogs;
  public WkWebViewReplayUIDelgate(IReplayUIDialogFactory dialogs)
  {
    _dialogs = dialogs;
  }

  /// <summary>
  /// Offers only files with the "dat" extension; choosing none answers with an empty array.
  /// </summary>
  public override void RunOpenPanel(WKWebView webView, WKOpenPanelParameters parameters, WKFrameInfo frame, Action<NSUrl[]> completionHandler)
  {
    Logger.LogInfo("Running open dialogs");
    _dialogs.ShowOpenFile(null, new [] { "dat" })
      .Do(file =>
      {
        Logger.LogInfo("Open file "+file);
        completionHandler(file == null ? new NSUrl[0] : new [] { new NSUrl(file) });
      })
      .Until(e => {
        Logger.LogError("failed to show open file", e);
        completionHandler(new NSUrl[0]);
      });
  }
}
