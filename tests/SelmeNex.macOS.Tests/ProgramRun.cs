using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace SelmeNex.macOS.Tests
{
    /// <summary>
    /// The program itself, started as a child process and driven through the host console.
    /// </summary>
    public sealed class ProgramRun : IDisposable
    {
        private readonly Process _process;
        private readonly List<string> _lines = new List<string>();

        public ProgramRun(params string[] firstLines)
        {
            var info = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "SelmeNex.macOS"))
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            // Each run gets its own defaults file, so settings one run writes are never seen by
            // another.
            info.Environment["DEFAULTS_FILE"] = Path.Combine(Path.GetTempPath(), $"defaults-{Guid.NewGuid()}");
            _process = Process.Start(info);
            // Handlers run on thread-pool threads, so both streams share one list under a lock.
            // The relative order of stdout and stderr lines is not guaranteed.
            _process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
            _process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            foreach (var line in firstLines) Send(line);
        }

        public string Output { get { lock (_lines) return string.Join("\n", _lines); } }

        public void Send(string command) => _process.StandardInput.WriteLine(command);

        public void WaitFor(string text, int seconds = 20, int times = 1)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            // Splitting yields occurrences plus one pieces, for example "a x a" split on "a" gives
            // 3. The loop ends once the text has been seen at least times times.
            while (Output.Split(text).Length <= times)
            {
                Assert.True(DateTime.Now < until, $"'{text}' not seen in:\n{Output}");
                Thread.Sleep(50);
            }
        }

        public void WaitForExamPage() => WaitFor("Navigated to: http://localhost:8886/index.html");

        public int WaitForExit()
        {
            Assert.True(_process.WaitForExit(20000), $"still running:\n{Output}");
            // The wait with no timeout also lets the redirected output finish reading before the
            // exit code is taken.
            _process.WaitForExit();
            return _process.ExitCode;
        }

        public void Dispose()
        {
            // Kill(true) ends the whole process tree, including any apps the program launched.
            if (!_process.HasExited) _process.Kill(true);
            _process.WaitForExit();
        }
    }
}
