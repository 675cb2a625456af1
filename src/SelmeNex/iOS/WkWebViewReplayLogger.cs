/*
 * Forwards a WKWebView page's console output, uncaught errors and, optionally, XHR and fetch
 * activity to the app as text. Attach injects the scripts at document start and registers this
 * object as the "logging" message handler they post to. Every message received is pushed as a
 * string into WkWebViewReplayBrowser._console. The network script is added only when
 * EnableDetailedNetworkLogging is true at the moment Attach runs.
 */
using Foundation;
using WebKit;
using System;
using SelmeNex.Domain.Services.Application.Remote;

using Xamarin.Forms.Platform.iOS;

namespace SelmeNex.iOS;

public class WkWebViewReplayLogger : WKScriptMessageHandler
{
    /// <summary>
    /// Read only inside Attach, so changing it affects configurations attached afterwards, not web
    /// views already set up.
    /// </summary>
    public static bool EnableDetailedNetworkLogging = true;
    
    public override void DidReceiveScriptMessage(WKUserContentController userContentController, WKScriptMessage message)
    {
        // Message bodies are template strings built in the page, so ToString yields the log line
        // as it was composed there, emoji prefix included.
        WkWebViewReplayBrowser._console.OnNext(message.Body.ToString());
    }

    /// <summary>
    /// Wraps each console method so the text is posted to the app and the original method still
    /// runs. Each argument is stringified, with objects passed through JSON.stringify (String() for
    /// those it cannot serialise, such as circular ones), then cut to 3000 characters and joined
    /// with ", ". For example, console.log("a", {b:1}) posts "📗 JS [log]: a, {"b":1}".
    /// </summary>
    private readonly string _redirectToIwkScriptMessageHandler = @"function logg(emoji, type, args) {
      window.webkit.messageHandlers.logging.postMessage(
        `${emoji} JS ${type}: ${Object.values(args)
          .map(v => { try { return typeof(v) === 'undefined' ? 'undefined' : typeof(v) === 'object' ? JSON.stringify(v) : v.toString(); } catch (e) { return String(v); } })
          .map(v => v.substring(0, 3000))
          .join(', ')}`
      );
    };
    let originalLog = console.log;
    let originalWarn = console.warn;
    let originalError = console.error;
    let originalDebug = console.debug;
    let originalInfo = console.info;

    console.log = function() { logg('📗', '[log]', arguments); originalLog.apply(null, arguments); };
    console.warn = function() { logg('📙', '[warn]', arguments); originalWarn.apply(null, arguments) ;};
    console.error = function() { logg('📕', '[error]', arguments); originalError.apply(null, arguments); };
    console.debug = function() { logg('📘', '[debug]', arguments); originalDebug.apply(null, arguments); };
    console.info = function() { logg('📘', '[info]', arguments); originalInfo.apply(null, arguments); };

    window.addEventListener('error', function(e)
    {
        logg('💥', 'Uncaught', [`${e.message} (${e.filename}:${e.lineno}:${e.colno}) ${e.error && e.error.stack || ''}`]);
    });
".CleanJSCommentsAndLines();
    
    /// <summary>
    /// Scripts are registered with forMainFrameOnly false and at document start. The wrappers
    /// therefore run in every frame and are in place before any page script can call console,
    /// XMLHttpRequest or fetch.
    /// </summary>
    public WKWebViewConfiguration Attach(WKWebViewConfiguration cfg)
    {
        cfg.UserContentController.AddUserScript(new WKUserScript(new NSString(_redirectToIwkScriptMessageHandler), WKUserScriptInjectionTime.AtDocumentStart, false));
        // The name must match window.webkit.messageHandlers.logging, which both injected scripts
        // post to.
        cfg.UserContentController.AddScriptMessageHandler(this, "logging");

        // Network interception for detailed error logging
        if (EnableDetailedNetworkLogging)
        {
            cfg.UserContentController.AddUserScript(new WKUserScript(new NSString(GetNetworkInterceptionScript()), WKUserScriptInjectionTime.AtDocumentStart, false));
        }

        return cfg;
    }

    /// <summary>
    /// Builds the network script. XMLHttpRequest is replaced by a factory whose instances wrap
    /// open, to record method and URL, and send, to record a start time and attach listeners. They
    /// post one line at loadstart and one on error, timeout, abort, or a load with status 400 or
    /// above; a load below 400 posts nothing further. Elapsed is Date.now() minus that start time,
    /// so a request sent at 1000 that errors at 1250 reports "Elapsed: 250ms".
    /// </summary>
    private string GetNetworkInterceptionScript()
    {
        // The fetch wrapper posts a start line before calling the original, taking the method from
        // options.method with 'GET' as the fallback. It then posts Success or HttpError according
        // to response.ok (statuses 200–299) and returns the response unchanged. On rejection it
        // posts an Error line with the error's message and name, then rethrows so callers still
        // see the failure.
        return @"
    // Intercept XMLHttpRequest to log detailed network errors
    (function() {
        const OriginalXHR = window.XMLHttpRequest;
        window.XMLHttpRequest = function() {
            const xhr = new OriginalXHR();
            const originalOpen = xhr.open;
            const originalSend = xhr.send;
            let requestMethod, requestUrl, requestStartTime;

            xhr.open = function(method, url, ...args) {
                requestMethod = method;
                requestUrl = url;
                return originalOpen.apply(this, [method, url, ...args]);
            };

            xhr.send = function(...args) {
                requestStartTime = Date.now();

                xhr.addEventListener('loadstart', function() {
                    window.webkit.messageHandlers.logging.postMessage(
                        `🌐 JS XHR-Start: ${requestMethod} ${requestUrl}`
                    );
                });

                xhr.addEventListener('error', function() {
                    const elapsed = Date.now() - requestStartTime;
                    window.webkit.messageHandlers.logging.postMessage(
                        `❌ JS XHR-Error: ${requestMethod} ${requestUrl}, Status: ${xhr.status}, ReadyState: ${xhr.readyState}, Elapsed: ${elapsed}ms`
                    );
                });

                xhr.addEventListener('timeout', function() {
                    const elapsed = Date.now() - requestStartTime;
                    window.webkit.messageHandlers.logging.postMessage(
                        `⏱️ JS XHR-Timeout: ${requestMethod} ${requestUrl}, Elapsed: ${elapsed}ms, Timeout: ${xhr.timeout}ms`
                    );
                });

                xhr.addEventListener('abort', function() {
                    const elapsed = Date.now() - requestStartTime;
                    window.webkit.messageHandlers.logging.postMessage(
                        `🛑 JS XHR-Abort: ${requestMethod} ${requestUrl}, Elapsed: ${elapsed}ms`
                    );
                });

                xhr.addEventListener('load', function() {
                    const elapsed = Date.now() - requestStartTime;
                    if (xhr.status >= 400) {
                        window.webkit.messageHandlers.logging.postMessage(
                            `⚠️ JS XHR-HttpError: ${requestMethod} ${requestUrl}, Status: ${xhr.status}, Elapsed: ${elapsed}ms`
                        );
                    }
                });

                return originalSend.apply(this, args);
            };

            return xhr;
        };
        // Pages still see the constants (XMLHttpRequest.DONE) and pass instanceof checks.
        window.XMLHttpRequest.prototype = OriginalXHR.prototype;
        Object.setPrototypeOf(window.XMLHttpRequest, OriginalXHR);
    })();

    // Intercept fetch to log detailed network errors
    (function() {
        const originalFetch = window.fetch;
        window.fetch = function(resource, options = {}) {
            const url = typeof resource === 'string' ? resource : resource.url;
            const method = options.method || 'GET';
            const startTime = Date.now();

            window.webkit.messageHandlers.logging.postMessage(
                `🌐 JS Fetch-Start: ${method} ${url}`
            );

            return originalFetch.apply(this, arguments)
                .then(response => {
                    const elapsed = Date.now() - startTime;
                    if (!response.ok) {
                        window.webkit.messageHandlers.logging.postMessage(
                            `⚠️ JS Fetch-HttpError: ${method} ${url}, Status: ${response.status} (${response.statusText}), Elapsed: ${elapsed}ms`
                        );
                    } else {
                        window.webkit.messageHandlers.logging.postMessage(
                            `✅ JS Fetch-Success: ${method} ${url}, Status: ${response.status}, Elapsed: ${elapsed}ms`
                        );
                    }
                    return response;
                })
                .catch(error => {
                    const elapsed = Date.now() - startTime;
                    window.webkit.messageHandlers.logging.postMessage(
                        `❌ JS Fetch-Error: ${method} ${url}, Error: ${error.message}, ErrorName: ${error.name}, Elapsed: ${elapsed}ms`
                    );
                    throw error;
                });
        };
    })();
".CleanJSCommentsAndLines();
    }
}
