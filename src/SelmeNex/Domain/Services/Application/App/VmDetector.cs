using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using Rxns;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Services.Application.Remote;

namespace SelmeNex.Domain.Services.Application.App
{
    /// <summary>
    /// Refuses to run inside a virtual machine, when lockdowns are enforced.
    /// </summary>
    public class VmDetector : IStartupAction
    {
        private static readonly string[] _virtualMachines = { "vmware", "virtualbox", "vbox", "parallels", "qemu", "kvm", "hyper-v", "virtual machine", "xen", "bochs" };
        private readonly IAppDetectionFactory _detection;

        public VmDetector(IAppDetectionFactory detection)
        {
            _detection = detection;
        }

        public string Title => "Checking for virtual machines...";

        public string FaileMessage => $"{ReplayApp.Name} cannot run inside a virtual machine.";

        public int Priority => 4;

        public IObservable<Unit> OnStart => !ReplayApp.DEBUG_EnforceOsLockdowns ? Unit.Default.ToObservable() : Rxn.Create(() =>
        {
            var context = _detection.Detect();
            var fields = new[] { context.Computer?.Manufacturer, context.Computer?.Model, context.Computer?.OemStringArray }.Concat(context.Services ?? new string[0]);
            var found = fields.FirstOrDefault(f => f != null && _virtualMachines.Any(vm => f.BasicallyContains(vm)));

            if (found != null)
                throw new Exception($"Virtual machine detected: {found}");
        });
    }
}
