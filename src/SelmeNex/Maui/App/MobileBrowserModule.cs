using Autofac;
using SelmeNex.App.App.Browser;
using SelmeNex.App.Helpers;
using SelmeNex.Domain.Services.Application;
using SelmeNex.Domain.Services.Application.App;
using SelmeNex.Domain.Services.Browser;

namespace SelmeNex.Maui.App
{
    /// <summary>
    /// The browser's parts that every platform shares.
    /// </summary>
    public class MobileBrowserModule : AppModule
    {
        public override string Name => "MobileBrowser";

        public override void Create(ContainerBuilder cb)
        {
            cb.RegisterType<BrowserFormWorkflow>().AsSelf();
            cb.RegisterType<LockedDownBrowserService>().AsImplementedInterfaces().SingleInstance();
            cb.RegisterType<BrowserApiHostFactory>().AsImplementedInterfaces().SingleInstance();
            cb.RegisterType<ReplayJsBrowserApi>().AsImplementedInterfaces().SingleInstance();
            cb.RegisterType<JSFixZoomHack>().AsSelf().SingleInstance();
        }
    }

    /// <summary>
    /// Updates of the app; registered, not run here.
    /// </summary>
    public class MacAppUpdater
    {
    }
}
