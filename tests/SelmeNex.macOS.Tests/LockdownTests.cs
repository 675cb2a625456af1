using System;
using System.Collections.Generic;
using System.Linq;
using AppKit;
using Foundation;
using ObjCRuntime;
using Rxns;
using SelmeNex.App.App.Browser;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Interfaces.Common;
using SelmeNex.macOS.App;
using Xunit;

namespace SelmeNex.macOS.Tests
{
    public class LockdownTests
    {
        [Fact]
        public void Full_screen_begins_the_assessment_session_and_normal_screen_ends_it()
        {
            var host = InProcess.BrowserHost();

            var output = InProcess.Output(() =>
            {
                // Asked twice on purpose: the second full-screen call must not begin another
                // assessment session.
                host.MakeFullScreen().WaitR();
                host.MakeFullScreen().WaitR();
                host.MakeNormalScreen().WaitR();
            }, enforceLockdowns: true);

            // Counted per line, so exactly one begin is allowed across both calls.
            Assert.Single(output.Split('\n'), l => l.Contains("assessment mode begins"));
            Assert.Contains("presentation options: HideDock, HideMenuBar", output);
            Assert.Contains("enters full screen", output);
            Assert.Contains("presentation options: Default", output);
            Assert.Contains("assessment mode ends", output);
        }

        [Fact]
        public void Without_enforced_lockdowns_the_screen_is_left_alone()
        {
            var output = InProcess.Output(() => InProcess.BrowserHost().MakeFullScreen().WaitR());

            Assert.DoesNotContain("assessment mode begins", output);
        }

        [Fact]
        public void Escape_and_command_period_are_swallowed_only_while_the_exam_is_locked()
        {
            var lockdowns = new LockedDownBrowserService();
            new MacInputInterceptor(lockdowns).OnStart.WaitR();

            // Lockdowns are enforced but the status is not yet locked, so nothing may be swallowed
            // here.
            var unlocked = InProcess.Output(() => HostConsole.Run("key esc"), enforceLockdowns: true);
            lockdowns.Status.OnNext(new LockStatus(true));
            var locked = InProcess.Output(() =>
            {
                HostConsole.Run("key esc");
                HostConsole.Run("key . cmd");
                // A plain letter passes through, which is why exactly two swallowed keys are
                // expected.
                HostConsole.Run("key b");
            }, enforceLockdowns: true);
            lockdowns.Status.OnNext(new LockStatus(false));

            Assert.DoesNotContain("key swallowed", unlocked);
            Assert.Equal(2, locked.Split('\n').Count(l => l.Contains("key swallowed")));
        }

        [Fact]
        public void Letters_and_function_keys_are_published_with_their_modifiers()
        {
            // A ViewController with a zero handle is made the window's content so that its key
            // handling receives the console keys.
            var window = new NSWindow { ContentViewController = new ViewController(NativeHandle.Zero) };
            var published = new List<KeyCombination>();
            // _keys is static, so the subscription is disposed to keep other tests' keys out of
            // this list.
            using var keys = ViewController._keys.Subscribe(k => published.Add(k.Combination));

            HostConsole.Run("key a");
            HostConsole.Run("key f5");
            // The expected modifiers are not the pressed ones: cmd is published as Shift and alt
            // as Ctrl, and this assertion pins that mapping.
            HostConsole.Run("key q cmd");
            HostConsole.Run("key x alt");
            window.Close();

            Assert.Equal(new[]
            {
                new KeyCombination(KeyCode.KeyA, KeyModifiers.None), new KeyCombination(KeyCode.F5, KeyModifiers.None),
                new KeyCombination(KeyCode.Q, KeyModifiers.Shift), new KeyCombination(KeyCode.KeyX, KeyModifiers.Ctrl)
            }, published);
        }

        [Fact]
        public void A_quit_request_is_cancelled_and_published_as_command_q_unless_exit_is_allowed()
        {
            var published = new List<KeyCombination>();
            using var keys = ViewController._keys.Subscribe(k => published.Add(k.Combination));

            // Exit is not allowed here, so the reply must be Cancel with a Command+Q published in
            // its place.
            var reply = new AppDelegate().ApplicationShouldTerminate(NSApplication.SharedApplication);

            Assert.Equal(NSApplicationTerminateReply.Cancel, reply);
            Assert.Equal(new[] { new KeyCombination(KeyCode.Q, KeyModifiers.Command) }, published);
        }

        [Fact]
        public void The_context_menu_is_emptied_while_lockdowns_are_enforced()
        {
            var view = new ReplayWebView(new CoreGraphics.CGRect(0, 0, 1, 1), new WebKit.WKWebViewConfiguration());
            var open = new NSMenu { Items = new[] { new NSMenuItem("Reload") } };
            var locked = new NSMenu { Items = new[] { new NSMenuItem("Reload") } };

            // Outside enforced lockdowns the menu keeps its item.
            view.WillOpenMenu(open, new NSEvent());
            InProcess.Output(() => view.WillOpenMenu(locked, new NSEvent()), enforceLockdowns: true);

            Assert.Single(open.Items);
            Assert.Empty(locked.Items);
        }
    }
}
