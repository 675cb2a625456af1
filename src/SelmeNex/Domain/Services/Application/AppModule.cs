using System;
using System.Diagnostics;
using System.Reactive.Disposables;
using Autofac;
using SelmeNex.Domain.Interfaces;

namespace SelmeNex.Domain.Services.Application
{
    /// <summary>
    /// A part of the app: registers its services, then is started once the container is built.
    /// </summary>
    public abstract class AppModule : Module
    {
        public abstract string Name { get; }

        public virtual IDisposable Start(IContainer container, bool wasRestartedToCompleteOperation, bool shouldCleanCurrent, string[] args)
        {
            return Disposable.Empty;
        }

        public abstract void Create(ContainerBuilder cb);

        protected override void Load(ContainerBuilder builder)
        {
            Create(builder);
            builder.RegisterInstance(this).As<AppModule>();
        }
    }

    public class OsServices : IOsServices
    {
        public Process Run(ProcessStartInfo info) => Process.Start(info);
    }
}
