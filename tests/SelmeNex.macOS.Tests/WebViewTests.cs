using System.IO;
using Xunit;

namespace SelmeNex.macOS.Tests
{
    public class WebViewTests
    {
        [Fact]
        public void Page_console_lines_links_and_failed_loads_reach_the_log()
        {
            using var app = new ProgramRun();
            app.WaitForExamPage();

            app.Send("post logging hello from the page");
            // Page console lines are logged with a [PAGE] suffix.
            app.WaitFor("hello from the page [PAGE]");

            // Nothing listens on localhost port 9 here, so the load fails with
            // CannotConnectToHost, code -1004.
            app.Send("click http://localhost:9/");
            app.WaitFor("Type: CannotConnectToHost - TCP connection failed");
            app.WaitFor("Code: -1004");
            app.WaitFor("[NETWORK]");
        }

        [Fact]
        public void Back_from_the_exam_page_is_blocked()
        {
            using var app = new ProgramRun();
            app.WaitForExamPage();

            app.Send("back");

            // The log names the splash page that going back would have reached.
            app.WaitFor("Blocked back button from page: http://localhost:8886/splash.html");
        }

        [Fact]
        public void A_blob_link_downloads_to_where_the_save_panel_says()
        {
            var target = Path.Combine(Path.GetTempPath(), $"exam-{System.Guid.NewGuid()}.dat");
            using var app = new ProgramRun();
            app.WaitForExamPage();

            app.Send("click blob:http://localhost:8886/index.html");
            app.WaitFor("Download finished");
            app.Send($"answer {target}");

            app.WaitFor("File Saved to");
            Assert.Contains("SelmeNex exam", File.ReadAllText(target));

            app.Send("click blob:http://localhost:8886/index.html");
            app.WaitFor("Download finished", times: 2);
            app.Send("answer /proc/exam.dat"); // a folder that takes no files
            app.WaitFor("Failed to copy file");
            // The half-second wait gives a late removal or a second save the time to show in the
            // output.
            System.Threading.Thread.Sleep(500);
            Assert.DoesNotContain("Removing existing download", app.Output);
            // Two pieces means exactly one save, from the first download only.
            Assert.Equal(2, app.Output.Split("File Saved to").Length);
        }

        [Fact]
        public void The_file_input_offers_dat_files_and_a_cancel_hands_the_page_none()
        {
            var file = Path.Combine(Path.GetTempPath(), $"upload-{System.Guid.NewGuid()}.dat");
            File.WriteAllText(file, "responses");
            using var app = new ProgramRun();
            app.WaitForExamPage();

            app.Send("upload");
            app.WaitFor("Running open dialogs");
            app.Send($"answer {file}");
            // The chosen file is handed to the page as a file URL.
            app.WaitFor($"Open file file://{file}");

            app.Send("upload");
            // Cancelling must hand the page no file rather than the previous one.
            app.Send("answer cancel");
            app.WaitFor("no file");
        }
    }
}
