using SelmeNex.Domain.Services.Application;
using SelmeNex.Domain.Services.Application.Remote;
using SelmeNex.Maui.App;

namespace SelmeNex.macOS
{
    /// <summary>
    /// Disable Safari Right Click Copy Search Context Menu
    /// </summary>
    public class WkWebViewDisableWebContextMenus
    {
        /// <summary>
        /// The context-menu blocker is added only when DEBUG_EnforceOsLockdowns is true. Otherwise
        /// the configuration is returned untouched.
        /// </summary>
        public static WebKit.WKWebViewConfiguration Attach(WebKit.WKWebViewConfiguration cfg)
        {
            if (ReplayApp.DEBUG_EnforceOsLockdowns)
            {
                // Injected at document start into every frame, since forMainFrameOnly is false, so
                // iframes are covered too.
                cfg.UserContentController.AddUserScript(new WebKit.WKUserScript(new Foundation.NSString(wkwebviewExtesions.FixJSForWKWebView($@"
window.addEventListener('contextmenu', (event) =>
{{
    event.preventDefault();
}});
")),  WebKit.WKUserScriptInjectionTime.AtDocumentStart, false));
            }

            return cfg;           
        }
    }
}
