/*
 * Connects page JavaScript in a WKWebView to native replay API handlers. The constructor installs
 * a script that makes page calls post JSON of the form {id, api, args} to the "replayapi" message
 * handler. Attach(cfg) registers this object under that name and injects the script. Each received
 * message body is passed, with the two handlers stored by Attach(host, handler), to
 * ReplayBrowserJsAppBrige.Run.
 */
using SelmeNex.Domain.Services;
using Xamarin.Forms;
using ObjCRuntime;
using WebKit;
using Rxns;
using System.Reactive.Linq;
using CoreFoundation;
using Foundation;
using SelmeNex.Domain.Services.Application.Remote;
using SelmeNex.App;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Services.Browser;

namespace SelmeNex.App
{
    public class WkWebViewReplayApiBridge : WKScriptMessageHandler
    {
        private IBrowserApiHost _replayApi;
        private IReplayJsBrowserApi _replayJsBrowserApi;
        private bool _once;

        public void Attach(IBrowserApiHost replayApi, IReplayJsBrowserApi replayApiHandler)
        {
            _replayApi = replayApi;
            _replayJsBrowserApi = replayApiHandler;
        }
        
        public WkWebViewReplayApiBridge()
        {
            // send js instructions to the postMessage bridge
            ReplayBrowserJsApiBridge.JsReplayApiBridge =
                ReplayBrowserJsAppBrige.Setup("window.webkit.messageHandlers.replayapi.postMessage(JSON.stringify({ id:handle, api: apiname, args: args }));");
        }

        public WKWebViewConfiguration Attach(WKWebViewConfiguration cfg)
        {
            cfg.UserContentController.AddScriptMessageHandler(this, "replayapi");
            // The false argument injects the script into every frame, not just the main one.
            // Injecting at document start means the bridge exists before page scripts run.
            cfg.UserContentController.AddUserScript(new WKUserScript(new NSString(ReplayBrowserJsApiBridge.JsReplayApiBridge), WKUserScriptInjectionTime.AtDocumentStart, false));
            return cfg;
        }

        public override void DidReceiveScriptMessage(WKUserContentController userContentController, WKScriptMessage message)
        {
            ReplayBrowserJsAppBrige.Run(message.Body.ToString(), _replayJsBrowserApi, _replayApi);
        }
    }
}
