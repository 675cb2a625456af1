using Xunit;

namespace SelmeNex.macOS.Tests
{
    public class StartAndQuitTests
    {
        [Fact]
        public void Start_runs_the_startup_actions_on_the_splash_page_then_shows_the_exam_page_from_the_zip()
        {
            using var app = new ProgramRun();
            app.WaitForExamPage();

            Assert.Contains("Navigated to: http://localhost:8886/splash.html", app.Output);
            Assert.Contains("window.__rstatus('info', 'status', 'macOS Lockdown')", app.Output);
            Assert.Contains("window.__rstatus('info', 'status', 'Checking for virtual machines...')", app.Output);
            // The exam page's title and HTTP 200 come from the page served out of the zip.
            Assert.Contains("\"SelmeNex exam\" (HTTP 200", app.Output);
        }

        [Fact]
        public void Keys_are_logged_and_command_shortcuts_reach_the_first_responder()
        {
            using var app = new ProgramRun();
            app.WaitForExamPage();

            app.Send("key a");
            // Logged as key, key code and modifiers: a is code 0 with none.
            app.WaitFor("Saw Key a:0:None");
            app.Send("key v cmd");
            app.WaitFor("sent paste: to first responder");
            app.Send("key f5");
            // F5 is logged with key code 96 and no modifiers.
            app.WaitFor(":96:None");
        }

        [Fact]
        public void Quit_asks_first_no_keeps_the_exam_and_yes_leaves_through_the_exit()
        {
            using var app = new ProgramRun();
            app.WaitForExamPage();

            app.Send("quit");
            app.WaitFor("Cancelled terminate app request");
            app.Send("answer 2");
            app.WaitFor("Exit cancelled, the exam goes on");

            app.Send("quit");
            app.Send("answer 1");
            Assert.Equal(0, app.WaitForExit());
            Assert.Contains("Exiting the exam", app.Output);
            Assert.Contains("Exiting masOS gracefully", app.Output);
        }

        [Fact]
        public void Closing_the_last_window_ends_the_program()
        {
            using var app = new ProgramRun();
            app.WaitForExamPage();

            app.Send("close");

            Assert.Equal(0, app.WaitForExit());
            Assert.Contains("App exiting", app.Output);
        }

        [Fact]
        public void Opening_a_launch_link_keeps_it()
        {
            using var app = new ProgramRun();
            app.WaitForExamPage();

            // The query part must be kept and is logged as exam(id=7).
            app.Send("open selmenex://exam?id=7");

            app.WaitFor("Launch link kept: exam(id=7)");
        }
    }
}
