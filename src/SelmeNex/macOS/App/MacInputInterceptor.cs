using AppKit;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Services.Application.Remote;
using Rxns;
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;

namespace SelmeNex.macOS.App
{
    public class MacInputInterceptor : IStartupAction
    {
        private readonly ILockedDownBrowserService _lockdowns;

        public MacInputInterceptor(ILockedDownBrowserService lockdowns)
        {
            _lockdowns = lockdowns;
        }

        public string Title => "Security...";

        public IObservable<Unit> OnStart => Rxn.Create(() =>
        {
            // A local monitor only sees key events delivered to this app. Returning null swallows
            // the event. The monitor handle is not kept, so it stays registered for the life of
            // the process.
            NSEvent.AddLocalMonitorForEventsMatchingMask(NSEventMask.KeyDown, (eventarg) =>
            {
                // Evaluated on every keystroke, so lock status changes apply without
                // re-registering the monitor.
                if (ReplayApp.DEBUG_EnforceOsLockdowns && _lockdowns.Status.Value().IsLocked)
                {
                    if (eventarg.KeyCode == (ushort)NSKey.Escape)
                    {
                        return null;
                    }
                    else if (eventarg.ModifierFlags.HasFlag(NSEventModifierMask.CommandKeyMask) && eventarg.KeyCode == (ushort)NSKey.Period)
                    {
                        return null;
                    }
                }

                return eventarg;
            });
        });

        public string FaileMessage =>
            "Lockdowns protection failed. Cannot ensure Integrity of device.";

        public int Priority => 3;



    }
}
