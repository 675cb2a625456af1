using System;
using WebKit;
using Foundation;
using SelmeNex.Maui.App;

namespace SelmeNex.macOS
{
    /// <summary>
    /// Opens blob links:
    /// ```
    /// function blobToDataURL(blob, callback) {
    ///    var a = new FileReader();
    ///    a.onload = function(e) {callback(e.target.result);}
    ///    a.readAsDataURL(blob);
    /// }
    /// document.addEventListener('click', function(event) {
    ///  if ( event.target.matches('a[href^="blob:"]') ) {
    ///     event.preventDefault();
    ///     (async el=>{
    ///       const url = el.href;
    ///       const blob = await fetch(url).then(r => r.blob());
    ///       blobToDataURL(blob, datauri => window.open(el.href=datauri,el.target || "_self"));
    ///     })(event.target);
    ///   }
    /// });
    /// ```
    /// </summary>
    public class WkWebViewEnableBlobLink
    {
        public static WKWebViewConfiguration Attach(WKWebViewConfiguration cfg)
        {
            // Intercepts a click only when the target itself is a blob: anchor; clicks on a child
            // element inside the anchor are not matched. The blob is read back as a data URL and
            // opened in the anchor's target, or "_self". The href is then replaced with the data
            // URL, so later clicks no longer match. Doubled quotes are the verbatim-string escape
            // for one quote.
            cfg.UserContentController.AddUserScript(new WKUserScript(new Foundation.NSString(wkwebviewExtesions.FixJSForWKWebView(@"

function blobToDataURL(blob, callback) {
    var a = new FileReader();
    a.onload = function(e) {callback(e.target.result);}
    a.readAsDataURL(blob);
}

document.addEventListener('click', function(event) {
  if ( event.target.matches('a[href^=""blob:""]') ) {
     event.preventDefault();
     (async el=>{
       const url = el.href;
       const blob = await fetch(url).then(r => r.blob());
       blobToDataURL(blob, datauri => window.open(el.href=datauri,el.target||'_self'));
     })(event.target);
   }
});

")), WKUserScriptInjectionTime.AtDocumentStart, false));

            return cfg;
        }
    }
}
