using System;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AppKit;
using Foundation;
using Rxns;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Services.Application.Remote;
using SelmeNex.macOS.App;
using Xunit;

namespace SelmeNex.macOS.Tests
{
    public class PublicCallTests
    {
        [Fact]
        public void Questions_answer_yes_as_ok_and_no_as_cancel_one_at_a_time()
        {
            var dialogs = new XamMacReplayDialogFactory(InProcess.Ui, () => null);
            dialogs.SetMainWindow(MacBrowserHost.MainWindow);

            // The first question is asked from a worker thread and stays open.
            var first = Task.Run(() => dialogs.ShowQuestion("First?", "Exit?").WaitR());
            Thread.Sleep(500);
            // The second is asked on the UI thread while the first is up, so it has to queue
            // behind it.
            var second = Task.Run(() => InProcess.Ui.InvokeOnUiThread("Ask", () => dialogs.ShowQuestion("Second?", "Exit?")).WaitR().WaitR());
            Thread.Sleep(500);
            // The UI thread must stay free while the second question waits. Two seconds bounds
            // that.
            Assert.True(Task.Run(() => InProcess.Ui.InvokeOnUiThread("Free", () => 0).WaitR()).Wait(2000));
            HostConsole.Run("answer 1");
            Assert.Equal(AppDialogResult.Ok, first.Result);
            // The answer to the first question must not also answer the second.
            Assert.False(second.Wait(300));
            HostConsole.Run("answer 2");

            Assert.Equal(AppDialogResult.Cancel, second.Result);
        }

        [Fact]
        public void Ui_work_runs_on_the_main_thread_and_work_that_ends_at_once_is_not_reported_stalled()
        {
            Assert.Equal("main", InProcess.Ui.InvokeOnUiThread("ThreadName", () => Thread.CurrentThread.Name).WaitR());

            var ui = new MacScheduler();
            // The stall timeout is cut to 200 ms through reflection. The 600 ms sleep then gives a
            // leftover stall timer three times that to fire.
            typeof(MacScheduler).GetField("_timeout", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(ui, TimeSpan.FromMilliseconds(200));
            var output = InProcess.Output(() => { ui.InvokeOnUiThread("AtOnce", Observable.Return(1)).WaitR(); Thread.Sleep(600); });
            Assert.DoesNotContain("Stalled on AtOnce", output);
        }

        [Fact]
        public void The_battery_is_reported_not_charging_at_level_0()
        {
            var status = new MacBatteryService(InProcess.Ui).GetStatus().WaitR();

            // Expected values: not charging, with both numbers at 0.
            Assert.Equal(new BatteryStatus(false, 0, 0), status);
        }

        [Fact]
        public void A_new_app_seen_in_a_watch_round_is_ended()
        {
            var output = InProcess.Output(() =>
            {
                // Launched 1.5 s after watching starts, so the app shows up in a later round and
                // not in the first snapshot.
                Task.Delay(1500).ContinueWith(_ => HostConsole.Run("launch com.example.round"));
                MainClass.should_not_fail_when_observing_runningapps(new MacProcessProvider(), new EventLoopScheduler());
            });

            Assert.Contains("Saw proc: com.example.round", output);
            Assert.Contains("com.example.round exited", output);
        }

        [Fact]
        public void Throttling_runs_pfctl_and_dnctl_through_sudo_and_removes_them_on_dispose()
        {
            var host = InProcess.BrowserHost();

            var output = InProcess.Output(() =>
            {
                // Offline and throttled together, so both the offline and the throttling rules are
                // applied.
                var throttling = host.SetNetworkThrottling(offline: true, latency: 100, download: 512, upload: 256);
                // The sleeps give the sudo-run tools time to finish and log.
                Thread.Sleep(1000);
                throttling.Dispose();
                Thread.Sleep(1000);
            });

            Assert.Contains("Setting network throttling - offline: True, latency: 100ms, download: 512Kbit/s", output);
            // Offline must be enabled before throttling. LastIndexOf takes the final disable,
            // which must come after the enable.
            Assert.True(output.IndexOf("Network offline enabled") < output.IndexOf("Network throttling enabled"));
            Assert.True(output.IndexOf("Network throttling enabled") < output.LastIndexOf("Network throttling disabled"));
            // Errors from both tools are expected in this output, alongside the enabled and
            // disabled lines.
            Assert.Contains("/sbin/pfctl error", output);
            Assert.Contains("/usr/sbin/dnctl error", output);
        }

        [Fact]
        public void Https_to_an_unpinned_certificate_fails_outside_debug_mode_and_credentials_reach_the_handler()
        {
            // Port 0 lets the system pick a free port.
            using var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            using var certificate = SelfSigned();
            // This server loop never ends. It handles one request per connection and ignores
            // handshake failures, which the rejected request below causes.
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    using var client = await server.AcceptTcpClientAsync();
                    using var tls = new SslStream(client.GetStream());
                    try
                    {
                        await tls.AuthenticateAsServerAsync(certificate);
                        await tls.ReadAsync(new byte[4096]);
                        await tls.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 2\r\nConnection: close\r\n\r\nok"));
                    }
                    catch (Exception) { }
                }
            });
            var url = $"https://localhost:{((IPEndPoint)server.LocalEndpoint).Port}/";
            // A null first argument and no proxy-credential consumers are enough for the handler
            // and credentials checked here.
            var reliability = new MacReliabilityManager(null, new IRequireProxyCredentials[0]);
            var credentials = new NetworkCredential("proxy", "secret");
            reliability.SetCredentials(credentials);

            // DEBUG_EnableDEBUGMODE is static. Without it the self-signed certificate must be
            // rejected, and with it the same handler accepts it.
            ReplayApp.DEBUG_EnableDEBUGMODE = false;
            // false keeps the shared handler undisposed so it can serve the next client.
            Assert.ThrowsAny<HttpRequestException>(() => new HttpClient(reliability.HttpHandler, false).GetStringAsync(url).GetAwaiter().GetResult());
            ReplayApp.DEBUG_EnableDEBUGMODE = true;
            Assert.Equal("ok", new HttpClient(reliability.HttpHandler, false).GetStringAsync(url).Result);

            // The very same credential object must reach the inner NSUrlSessionHandler.
            Assert.Same(credentials, ((NSUrlSessionHandler)((DelegatingHandler)reliability.HttpHandler).InnerHandler).Credentials);
        }

        private static X509Certificate2 SelfSigned()
        {
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // Validity runs from yesterday to tomorrow, so small clock differences cannot make it
            // not yet valid.
            using var cert = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
            // Reloaded from a PFX export so the server certificate carries a loaded private key
            // for SslStream.
            return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
        }
    }
}
