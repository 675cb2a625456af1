/*
 * Mac version of the reliability manager: its HTTP handler sends requests through an NSUrlSession
 * handler with certificate checks, wrapped so failures reach the base manager. The same inner
 * handler joins the proxy-credential targets, so credentials set through the manager reach it too.
 */
using System.Linq;
using Foundation;
using System.Net.Http;
using SelmeNex.Domain.Services.Application;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Services.Application.App;

namespace SelmeNex.macOS.App
{
    public class MacReliabilityManager : AppReliabilityManager
    {
        public MacReliabilityManager(IReplayUIFormFactory uiFactory, IRequireProxyCredentials[] setAuth) : base(uiFactory, setAuth)
        {
            var mySecurityHandlers = new NSUrlSessionHandlerWithProxySupport();
            // ensure errors propgate up to AppRemote for remote logging
            this.HttpHandler = new HttpErrorReliabilityHandler(this, mySecurityHandlers);
            // Appending the inner handler to _setAuth gives it any proxy credentials the base
            // class hands out.
            _setAuth = setAuth.Concat(new IRequireProxyCredentials[]
            {
                mySecurityHandlers
            }).ToArray();
        }
    }
}
