using Xunit;

namespace SelmeNex.macOS.Tests
{
    public class ExamSessionTests
    {
        [Fact]
        public void Prohibited_apps_launched_during_the_exam_are_ended_and_others_keep_running()
        {
            using var app = new ProgramRun();
            app.WaitForExamPage();

            // Notes is launched first so that, once Terminal is seen exiting, notes has had the
            // same watch time and its survival means something.
            app.Send("launch org.example.notes");
            app.Send("launch com.apple.Terminal");

            // Five seconds bounds how long a prohibited app may keep running after launch.
            app.WaitFor("Ended prohibited app com.apple.Terminal", 5);
            app.WaitFor("com.apple.Terminal exited", 5);
            app.WaitFor("Terminal is not allowed during the exam");
            // Checked only after Terminal's exit is seen, so a notes exit in the same round would
            // already be in the output.
            Assert.DoesNotContain("org.example.notes exited", app.Output);
        }

        [Fact]
        public void A_dialog_asked_while_another_is_up_waits_for_it_and_the_exam_goes_on()
        {
            using var app = new ProgramRun("launch com.google.Chrome", "launch com.apple.Terminal");
            app.WaitFor("is not allowed during the exam");
            app.Send("answer 1");
            // The second dialog only appears once the first is answered, so this waits for two
            // occurrences of the text.
            app.WaitFor("is not allowed during the exam", times: 2);
            app.Send("answer 1");
            app.WaitForExamPage();

            app.Send("quit");
            app.WaitFor("sheet alert (Informational): Exit?");
            app.Send("quit");
            // A second quit while the Exit? sheet is up is cancelled too, and its dialog waits
            // behind the first.
            app.WaitFor("Cancelled terminate app request", times: 2);
            app.Send("answer 2");
            // Answering no to the first sheet brings up the queued second one.
            app.WaitFor("sheet alert (Informational): Exit?", times: 2);
            app.Send("answer 2");
            app.WaitFor("Exit cancelled, the exam goes on", times: 2);
            app.Send("quit");
            app.WaitFor("sheet alert (Informational): Exit?", times: 3);
            app.Send("answer 1");
            Assert.Equal(0, app.WaitForExit());
        }

        [Fact]
        public void The_display_is_kept_awake_during_the_exam_and_let_sleep_when_it_ends()
        {
            using var app = new ProgramRun();
            app.WaitForExamPage();
            app.WaitFor("[host] power assertion NoDisplaySleepAssertion", 40);

            app.Send("quit");
            app.WaitFor("sheet alert (Informational): Exit?");
            app.Send("answer 1");
            Assert.Equal(0, app.WaitForExit());
            Assert.Contains("released", app.Output);
        }

        [Fact]
        public void The_page_asking_to_end_the_exam_cleans_up_stops_the_server_and_exits()
        {
            using var app = new ProgramRun();
            app.WaitForExamPage();

            app.Send("post replayapi {\"id\":1,\"api\":\"nosuchapi\",\"args\":[]}");
            app.WaitFor("Unknown api called by the page: nosuchapi");
            app.Send("post replayapi {\"id\":2,\"api\":\"terminate\",\"args\":[]}");

            Assert.Equal(0, app.WaitForExit());
            Assert.Contains("The page asked to end the exam", app.Output);
            Assert.Contains("Cleaning WKWebView cache", app.Output);
            Assert.Contains("Local server stopped", app.Output);
        }
    }
}
