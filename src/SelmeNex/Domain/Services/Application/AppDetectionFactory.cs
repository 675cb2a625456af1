using System.Collections.Generic;
using SelmeNex.Domain.Interfaces;

namespace SelmeNex.Domain.Services.Application
{
    public interface IAppDetectionFactory
    {
        EnvironmentDetectionContext Detect();
    }

    /// <summary>
    /// Reads what the machine says about itself, for the checks that look for a virtual machine.
    /// </summary>
    public abstract class AppDetectionFactory : IAppDetectionFactory
    {
        protected AppDetectionFactory(IOsProcessProvider processes)
        {
        }

        public abstract EnvironmentDetectionContext Detect();
    }

    public class EnvironmentDetectionContext
    {
        public EnvironmentDetectionContext(ComputerSystem computer, Bios bios, MotherboardDevice mobo, IEnumerable<OnboardDevice> devices, IEnumerable<DiskDrive> disks,
            IEnumerable<LogicalDisk> logicalDisks, IEnumerable<PnPEntity> pnp, WindowsService[] winSvcs, string[] services)
        {
            Computer = computer;
            Services = services;
        }

        public ComputerSystem Computer { get; }
        public string[] Services { get; }
    }

    public class ComputerSystem
    {
        public string Manufacturer { get; set; }
        public string Model { get; set; }
        public string OemStringArray { get; set; }
    }

    public class Bios { }
    public class MotherboardDevice { }
    public class OnboardDevice { }
    public class DiskDrive { }
    public class LogicalDisk { }
    public class PnPEntity { }
    public class WindowsService { }
}
