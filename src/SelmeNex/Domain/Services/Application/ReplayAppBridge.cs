using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using Autofac;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Services.Application.Remote;

namespace SelmeNex.Domain.Services.Application
{
    /// <summary>
    /// The app pipeline: container, modules, local server, splash page with the startup actions,
    /// the exam page until the browser closes, then the shutdown of what lived with it.
    /// </summary>
    public static class ReplayAppBridge
    {
        public static ILifetimeScope ReplayContainer { get; private set; }

        public static void UpdateContainer(Action<ContainerBuilder> register)
        {
            ReplayContainer = ReplayContainer.BeginLifetimeScope(register);
        }

        public static IObservable<Unit> Run(IReplayAppConsts consts, Action<ContainerBuilder> register)
        {
            return Observable.Defer(() =>
            {
                var cb = new ContainerBuilder();
                cb.RegisterInstance(consts).AsImplementedInterfaces();
                register(cb);
                var container = cb.Build();
                ReplayContainer = container;

                var modules = container.Resolve<IEnumerable<AppModule>>().Select(m => m.Start(container, false, false, consts.args)).ToArray();
                var server = container.Resolve<IProfileManager>();
                var browser = container.Resolve<IBrowserHost>();

                Action shutdown = () =>
                {
                    // Resolving every part builds the second browser host too, so only now.
                    foreach (var part in container.Resolve<IEnumerable<IDisposeOnCloseBrowser>>().OrderBy(p => p.ShutdownSequence))
                    {
                        try { part.Dispose(); }
                        catch (Exception e) { Logger.LogError($"While disposing {part.GetType().Name}", e); }
                    }
                    server.Dispose();
                    foreach (var module in modules) module.Dispose();
                    ReplayApp.Exit?.Invoke();
                };

                // Shut down before the end is passed on, as whoever started the app exits then.
                return browser.Init()
                    .SelectMany(_ => browser.ShowSplashScreen(status => RunStartupActions(container, status)))
                    .SelectMany(_ => browser.ShowBrowserForm(consts.IndexHtml))
                    .Select(_ => Unit.Default)
                    .Do(_ => { }, _ => shutdown(), shutdown);
            }).SubscribeOn(TaskPoolScheduler.Default);
        }

        private static IObservable<Unit> RunStartupActions(IComponentContext container, IStatusForm status)
        {
            status.SetVersion(container.Resolve<IAppInfoProvider>().Version);

            return container.Resolve<IEnumerable<IStartupAction>>().OrderBy(a => a.Priority).Select(action => Observable.Defer(() =>
            {
                Logger.LogInfo(action.Title, "STARTUP");
                status.UpdateStatus(action.Title);
                return action.OnStart.Catch<Unit, Exception>(e =>
                    status.ShowError($"{action.FaileMessage}{Environment.NewLine}{e.Message}").SelectMany(_ => Observable.Throw<Unit>(e)));
            })).Concat().LastOrDefaultAsync().Select(_ => Unit.Default);
        }
    }
}
