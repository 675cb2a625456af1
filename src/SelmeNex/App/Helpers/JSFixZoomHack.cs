using System;
using System.Collections.Concurrent;
using Rxns;
using SelmeNex.Domain.Services.Application;

namespace SelmeNex.App.Helpers
{
    /// <summary>
    /// Keeps the zoom level of each page, so that a page a zoom was lost on can be loaded again.
    /// Nothing zooms on macOS (SetZoomLevel is not implemented there), so every page keeps 100%
    /// and no redirect is asked for.
    /// </summary>
    public class JSFixZoomHack
    {
        private readonly ConcurrentDictionary<string, double> _zoomOfPage = new();

        public IObservable<System.Reactive.Unit> SaveZoomSettingOfPage(string url)
        {
            return Rxn.Create(() =>
            {
                _zoomOfPage[url] = 100;
                Logger.LogDebug($"Zoom of {url} is 100%", "ZOOM");
            });
        }

        public string ShouldRedirectForZoomFix(string toUrl, string currentUrl)
        {
            return _zoomOfPage.TryGetValue(toUrl, out var zoom) && zoom != 100 ? toUrl : null;
        }
    }
}
