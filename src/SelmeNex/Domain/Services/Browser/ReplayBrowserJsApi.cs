using System;
using System.Reactive;
using System.Reactive.Subjects;
using System.Text.Json;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Interfaces.Remote;
using SelmeNex.Domain.Services.Application;

namespace SelmeNex.Domain.Services.Browser
{
    /// <summary>
    /// The page's side of the bridge into the app.
    /// </summary>
    public static class ReplayBrowserJsAppBrige
    {
        /// <summary>
        /// The page script that defines window.replayapi(apiname, ...args): each call gets its own
        /// handle, then the post snippet sends it to the app.
        /// </summary>
        public static string Setup(string post)
        {
            return "window.__replayHandle = 0; window.replayapi = function(apiname) { var args = Array.prototype.slice.call(arguments, 1); var handle = ++window.__replayHandle; " + post + " return handle; };";
        }

        /// <summary>
        /// Reads {id, api, args} and calls that api. An unknown api is logged and ignored.
        /// </summary>
        public static void Run(string json, IReplayJsBrowserApi api, IBrowserApiHost host)
        {
            try
            {
                var call = JsonDocument.Parse(json).RootElement;
                var name = call.GetProperty("api").GetString();
                Logger.LogDebug($"Page called {name} #{call.GetProperty("id")}", "JSAPI");

                switch (name)
                {
                    case "terminate":
                        api.Terminate(host);
                        break;
                    default:
                        Logger.LogError($"Unknown api called by the page: {name}");
                        break;
                }
            }
            catch (Exception e)
            {
                Logger.LogError($"Failed to run page call {json}", e);
            }
        }
    }

    public static class ReplayBrowserJsApiBridge
    {
        public static string JsReplayApiBridge { get; set; }

        /// <summary>
        /// Covers the page with a modal that says the app is shutting down.
        /// </summary>
        public static string ShowShutdownModal(string logoUrl)
        {
            var logo = logoUrl == null ? "" : $"<img src=\"{logoUrl}\" style=\"max-height:80px\"><br>";
            return $"(function() {{ var m = document.createElement('div'); m.id = 'replay-shutdown'; m.style.cssText = 'position:fixed;inset:0;z-index:99999;background:#fff;display:flex;align-items:center;justify-content:center;text-align:center;font:20px sans-serif'; m.innerHTML = '{logo}Shutting down...'; document.body.appendChild(m); }})();";
        }
    }

    public class ReplayJsBrowserApi : IReplayJsBrowserApi
    {
        public void Terminate(IBrowserApiHost host)
        {
            Logger.LogInfo("The page asked to end the exam");
            host.TerminationRequest.OnNext(Unit.Default);
        }
    }

    public class BrowserApiHostFactory : IBrowserApiHostFactory
    {
        private readonly Func<IBrowserHost> _browser;

        public BrowserApiHostFactory(Func<IBrowserHost> browser)
        {
            _browser = browser;
        }

        public IBrowserApiHost Create(string url) => new BrowserApiHost(_browser());
    }

    public class BrowserApiHost : IBrowserApiHost
    {
        private readonly IBrowserHost _browser;

        public BrowserApiHost(IBrowserHost browser)
        {
            _browser = browser;
        }

        public ISubject<Unit> TerminationRequest { get; } = new Subject<Unit>();

        public IObservable<string> NavigateTo(string url) => _browser.NavigateTo(url);
    }
}
