/*
 * Web view that can hide its right-click menu when lockdown mode is on.
 */
using SelmeNex.Domain.Services.Application.Remote;

namespace SelmeNex.macOS.App
{
    public class ReplayWebView : WebKit.WKWebView
    {
        public ReplayWebView(CoreGraphics.CGRect frame, WebKit.WKWebViewConfiguration configuration) : base(frame, configuration)
        {

        }
        public override void WillOpenMenu(AppKit.NSMenu menu, AppKit.NSEvent theEvent)
        {
            // Clearing the items still calls the base method, so an empty menu is what opens.
            if (ReplayApp.DEBUG_EnforceOsLockdowns && (menu.Items?.Length ?? 0) != 0)
                menu.Items = new AppKit.NSMenuItem[] { };

            base.WillOpenMenu(menu, theEvent);
        }
    }
}
