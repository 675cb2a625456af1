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

            app.Send("launch org.example.notes");
            app.Send("launch com.apple.Terminal");

            app.WaitFor("Ended prohibited app com.apple.Terminal", 5);
            app.WaitFor("com.apple.Terminal exited", 5);
            app.WaitFor("Terminal is not allowed during the exam");
            Assert.DoesNotContain("org.example.notes exited", app.Output);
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
