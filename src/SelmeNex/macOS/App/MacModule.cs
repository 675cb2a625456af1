using System;
using System.Reactive.Disposables;
using AppKit;
using Foundation;
using SelmeNex.App;
using SelmeNex.AppEto;
using SelmeNex.AppForms;
using SelmeNex.AppForms.Eto;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Services.Application;
using SelmeNex.Domain.Services.Application.App;
using SelmeNex.Domain.Services.Application.HttpProxy;
using SelmeNex.Domain.Services.Application.Remote;
using SelmeNex.Maui.App;
using Rxns;
using Autofac;


namespace SelmeNex.macOS.App
{
    public class MacModule : AppModule
    {
        public override string Name => "MacReplay";


        public override IDisposable Start(IContainer container, bool wasRestartedToCompleteOperation, bool shouldCleanCurrent, string[] args)
        {
            // AllowExit is set before Terminate, so it is already true when termination starts.
            ReplayApp.Exit = () =>
            {
                Logger.LogInfo("Exiting masOS gracefully");

                AppDelegate.AllowExit = true;
                NSApplication.SharedApplication.Terminate(null);
            };

            return Disposable.Empty;
        }

        public override void Create(ContainerBuilder cb)
        {
            // Modules are registered first. In Autofac the last registration of an interface wins
            // by default, so the Mac types below override any matching defaults from these
            // modules.
            cb.RegisterModule<MobileBrowserModule>();
            cb.RegisterModule<RemoteModule>();
            cb.RegisterType<MacPermissionManager>().AsImplementedInterfaces().SingleInstance();
            cb.RegisterType<MacProhibitedProcesses>().AsImplementedInterfaces().SingleInstance();
            cb.RegisterType<MacClipboardManager>().AsImplementedInterfaces().SingleInstance();
            cb.RegisterType<MacProcessProvider>().AsImplementedInterfaces().SingleInstance();
            cb.RegisterType<MacBatteryService>().AsImplementedInterfaces().SingleInstance();
            // Single instance because MainWindow is static and the constructor starts the window
            // lookup.
            cb.RegisterType<MacBrowserHost>().AsImplementedInterfaces().SingleInstance();
            cb.RegisterType<SelmeNex.Domain.Services.Application.App.VmDetector>().AsImplementedInterfaces().SingleInstance();
            cb.RegisterType<MacVmDetectionFactory>().AsImplementedInterfaces().SingleInstance();
            cb.RegisterType<MacSystemProfiler>().AsImplementedInterfaces().SingleInstance();
            cb.RegisterType<macOSCleanCacheManager>().AsImplementedInterfaces().SingleInstance();
            cb.RegisterType<MacReliabilityManager>().AsImplementedInterfaces().SingleInstance();
            cb.RegisterType<MacFilesToCrcCfg>().AsImplementedInterfaces().SingleInstance();
            cb.RegisterType<ImportFormWorkflow>().AsImplementedInterfaces().SingleInstance();
            cb.RegisterType<ExtractFormWorkflow>().AsImplementedInterfaces().SingleInstance();
            // An explicit factory that exposes the dialog factory only as IReplayUIFormFactory.
            // IReplayUIThread is resolved when the factory is first built.
            cb.Register(r => new EtoReplayDialogFactory(r.Resolve<IComponentContext>().Resolve<IReplayUIThread>())).As<IReplayUIFormFactory>().SingleInstance();
            // InstancePerDependency gives each resolve a fresh form, so closed forms are never
            // reused.
            cb.RegisterType<EtoExtractStudentResponseForm>().AsSelf().InstancePerDependency();
            cb.RegisterType<EtoImportForm>().AsSelf().InstancePerDependency();
            cb.RegisterType<EtoUnlockForm>().AsSelf().InstancePerDependency();
            cb.RegisterType<EtoHttpProxyForm>().AsSelf().InstancePerDependency();

            cb.RegisterType<XamMacReplayDialogFactory>().AsImplementedInterfaces().SingleInstance();

            cb.RegisterType<MacInputInterceptor>().AsImplementedInterfaces().SingleInstance();
            cb.RegisterType<HandoffLockdown>().AsImplementedInterfaces().SingleInstance();
            // The lambda runs on first resolve. If CFBundleVersion is missing, the indexer yields
            // null and ToString throws at that point.
            cb.Register(ctx => new AppInfoProvider(null,
                Foundation.NSBundle.MainBundle.InfoDictionary["CFBundleVersion"].ToString())).AsImplementedInterfaces().SingleInstance();

            cb.RegisterType<MacAppUpdater>().AsImplementedInterfaces().SingleInstance();
            cb.RegisterType<MacScheduler>().AsImplementedInterfaces().SingleInstance();
            cb.RegisterType<EmbedIOProfileManager>().AsImplementedInterfaces().SingleInstance();
        }

    }

}
