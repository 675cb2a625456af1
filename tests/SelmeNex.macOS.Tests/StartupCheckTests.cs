using System;
using System.Diagnostics;
using System.IO;
using Rxns;
using SelmeNex.App.App.Browser;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Services.Application.App;
using SelmeNex.macOS.App;
using Xunit;

namespace SelmeNex.macOS.Tests
{
    public class StartupCheckTests
    {
        /// <summary>
        /// Five levels up from the test output folder to the repository's stubs folder.
        /// </summary>
        private static readonly string Stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs"));

        /// <summary>
        /// Starts the given host tool in place of the one the program names.
        /// </summary>
        private class HostTool : IOsServices
        {
            private readonly string _path;
            public HostTool(string path) { _path = path; }
            public Process Run(ProcessStartInfo info)
            {
                // Only the file name is swapped. The caller's arguments and redirection stay as
                // given.
                info.FileName = _path;
                return Process.Start(info);
            }
        }

        private static VmDetector DetectorOver(string systemProfiler) =>
            new VmDetector(new MacVmDetectionFactory(new MacProcessProvider(), new MacSystemProfiler(new HostTool(systemProfiler))));

        [Fact]
        public void A_hardware_overview_naming_a_virtual_machine_fails_the_check_and_this_machine_passes()
        {
            var vmware = Path.Combine(Path.GetTempPath(), $"system_profiler-{Guid.NewGuid()}");
            // This fake tool prints a hardware overview whose model identifier names VMware.
            File.WriteAllText(vmware, "#!/bin/sh\nprintf 'Hardware:\\n\\n    Hardware Overview:\\n\\n      Model Name: Mac\\n      Model Identifier: VMware7,1\\n'\n");
            // The owner needs both read and execute, since the shell reads the script to run it.
            File.SetUnixFileMode(vmware, UnixFileMode.UserRead | UnixFileMode.UserExecute);

            InProcess.Output(() =>
            {
                var failure = Assert.Throws<Exception>(() => DetectorOver(vmware).OnStart.WaitR());
                // The failure quotes the identifier in lower case.
                Assert.Contains("vmware7,1", failure.Message);
                // The stub system_profiler describes a real Mac and must pass under the same
                // enforcement.
                DetectorOver(Path.Combine(Stubs, "system_profiler")).OnStart.WaitR();
            }, enforceLockdowns: true);
        }

        [Fact]
        public void The_app_refuses_to_run_outside_an_applications_folder()
        {
            // The test binary runs from the build folder, never from Applications, so this must
            // throw.
            var failure = Assert.Throws<Exception>(() => InProcess.Output(() => new MacPermissionManager(InProcess.Ui).OnStart.WaitR(), enforceLockdowns: true));

            Assert.Contains("Not in Applications Folder!", failure.Message);
        }

        [Fact]
        public void Handoff_is_turned_off_with_the_dock_restarted_and_its_old_value_written_back()
        {
            var settings = Path.Combine(Path.GetTempPath(), $"defaults-{Guid.NewGuid()}");
            // Both variables are process-wide: the stub tools write settings to this file, and
            // PATH puts the stubs (defaults, killall) ahead of the system ones.
            Environment.SetEnvironmentVariable("DEFAULTS_FILE", settings);
            Environment.SetEnvironmentVariable("PATH", Stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
            var handoff = new HandoffLockdown();

            // Without enforced lockdowns nothing may be written, so the file must not exist yet.
            InProcess.Output(() => handoff.OnStart.WaitR());
            Assert.False(File.Exists(settings));
            var output = InProcess.Output(() => handoff.OnStart.WaitR(), enforceLockdowns: true);
            // Read before Dispose, while Handoff is still off.
            var during = File.ReadAllText(settings);
            // Dispose writes the old values, 1, back.
            handoff.Dispose();

            Assert.Contains("killall Dock", output);
            Assert.Contains("ActivityAdvertisingAllowed\t0", during);
            Assert.Contains("ActivityReceivingAllowed\t0", during);
            Assert.Contains("ActivityAdvertisingAllowed\t1", File.ReadAllText(settings));
            Assert.Contains("ActivityReceivingAllowed\t1", File.ReadAllText(settings));
        }
    }
}
