/*
 * Runs the system_profiler tool for one data type and returns its output lowercased. The Lookup
 * extension then picks the value under a heading out of that text. Lowercasing both sides lets
 * headings match however they are typed.
 */
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Services.Application;
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace SelmeNex.macOS.App
{
    public class MacSystemProfiler : IMacSystemProfiler
    {
        /// <summary>
        /// Starts the process, which allows the run to be replaced.
        /// </summary>
        IOsServices _osServices;

        public MacSystemProfiler(IOsServices osServices)
        {
            _osServices = osServices;
        }

        public string ProfileFor(string id)
        {
            // The id is passed as the argument, for example "SPHardwareDataType".
            return RunAndReadToEnd("/usr/sbin/system_profiler", id);
        }

        /// <summary>
        /// Blocks until the process exits; lines come in on other threads through the output event
        /// and are added to the buffer.
        /// </summary>
        public virtual string RunAndReadToEnd(string command, string args)
        {
            var result = new StringBuilder();
            using var process = _osServices.Run(new ProcessStartInfo
            {
                FileName = command,
                Arguments = args,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            });
            process.EnableRaisingEvents = true;
            process.OutputDataReceived += (object _, DataReceivedEventArgs msg) =>
            {
                try
                {
                    // Lowercased so Lookup, which lowercases its heading, can match; a null Data
                    // line still appends an empty line.
                    result.AppendLine(msg.Data?.ToLower());
                    Logger.LogInfo(msg.Data, "system_profiler");
                }
                catch (Exception ex)
                {
                    Logger.LogError("Failed to reach system info", ex);
                }

            };

            process.ErrorDataReceived += (object _, DataReceivedEventArgs msg) =>
            {
                // Error output is only logged and never added to the result.
                Rxns.Rxn.Create(() => Logger.LogInfo(msg.Data, "system_profiler")).Subscribe();
            };

            // Reading starts only once both handlers are attached, so no early line is dropped.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            // Returns only after exit, so the caller gets the full output.
            process.WaitForExit();
            return result.ToString();
        }
    }
    public static class SystemProfileExtensions
    {
        /// <summary>
        /// Splits on ":" and then on newlines, trims, and returns the item after the first one
        /// equal to the lowercased heading, or an empty string. For "model identifier:
        /// mac1,2\nchip: x" the parts are "model identifier", "mac1,2", "chip", "x", so "Model
        /// Identifier" gives "mac1,2". A value that itself has a colon returns only the part before
        /// it.
        /// </summary>
        public static string Lookup(this string profile, string heading)
        {
            var lookup = profile.Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries)
            .SelectMany(s => s.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries))
            .Select(s => s.Trim()).ToArray();

            return lookup
            .SkipWhile(s => s != heading.ToLower())
            .Skip(1)
            .FirstOrDefault() ?? String.Empty;
        }
    }
}
