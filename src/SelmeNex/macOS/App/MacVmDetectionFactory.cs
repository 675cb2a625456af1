/*
 * Builds the environment detection context for Macs from one system_profiler hardware report. Only
 * the computer-system part is read from that report. Every other part is passed to the context as
 * a new empty object or empty collection.
 */
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Services.Application;
using System;
using System.Collections.Generic;
using System.Linq;
using static SelmeNex.macOS.App.IMacSystemProfiler;

namespace SelmeNex.macOS.App
{
    public class MacVmDetectionFactory : AppDetectionFactory
    {
        IMacSystemProfiler _system;

        public MacVmDetectionFactory(IOsProcessProvider processes, IMacSystemProfiler system) : base(processes)
        {
            this._system = system;
        }

        /// <summary>
        /// Runs system_profiler once per call, so each call waits for that process.
        /// </summary>
        public override EnvironmentDetectionContext Detect()
        {
            // The empty scope is handed to the getters, which ignore it.
            var scope = string.Empty;
            var hardwareProfile = GetSystemProfile("SPHardwareDataType");
            var computer = GetComputer(hardwareProfile);
            var bios = GetBios(hardwareProfile);
            var services = new string[] { };
            var mobo = GetMobo(scope);
            var devices = GetDevices(scope);
            var disks = GetDisks();
            var logicalDisks = GetLogicalDisks(scope);
            var pnp = GetPnPDevices(scope);
            var winSvcs = new WindowsService[] { };


            return new EnvironmentDetectionContext(computer, bios, mobo, devices, disks, logicalDisks, pnp, winSvcs, services);
        }

        Bios GetBios(object systemProfile)
        {
            return new Bios();
        }

        /// <summary>
        /// The three fields hold the values listed under those headings; any missing heading leaves
        /// its field empty instead of null.
        /// </summary>
        ComputerSystem GetComputer(string systemProfile)
        {
            return new ComputerSystem
            {
                Manufacturer = systemProfile.Lookup("Model Identifier"),
                Model = systemProfile.Lookup("Boot ROM Version"),
                OemStringArray = systemProfile.Lookup("Apple ROM Info")
            };
        }

        string GetSystemProfile(string id)
        {
            return _system.ProfileFor(id);
        }


        IEnumerable<WindowsService> GetServices(object systemProfile)
        {
            return new WindowsService[] { };
        }

        IEnumerable<LogicalDisk> GetLogicalDisks(object systemProfile)
        {
            return new LogicalDisk[] { };
        }

        IEnumerable<PnPEntity> GetPnPDevices(object systemProfile)
        {
            return new PnPEntity[] { };
        }

        IEnumerable<DiskDrive> GetDisks()
        {
            return new DiskDrive[] { };
        }

        IEnumerable<OnboardDevice> GetDevices(object systemProfile)
        {
            return new List<OnboardDevice>();
        }

        MotherboardDevice GetMobo(object systemProfile)
        {
            return new MotherboardDevice();
        }
    }
}
