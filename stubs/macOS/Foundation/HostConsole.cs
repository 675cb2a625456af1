// Stand-in for the user, the page and macOS itself: the host console (commands on standard input, one a line).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Foundation
{
    /// <summary>
    /// The host console: commands that act as the user, the page or macOS would. Each command runs on the
    /// main thread. NSApplication.Main starts a reader of standard input (one command a line); tests call
    /// <see cref="Run"/> directly. Other parts of the stand-in add their commands with <see cref="Register"/>.
    /// </summary>
    public static class HostConsole
    {
        static readonly object gate = new object();
        static readonly Dictionary<string, (string usage, Action<string[]> handler)> commands = new(StringComparer.OrdinalIgnoreCase);
        static int readerStarted;

        /// <summary>Adds (or replaces) a command. <paramref name="usage"/> is its one-line help, e.g. "key &lt;char|esc|f1…f12&gt; [cmd]".
        /// The handler gets the words after the command name.</summary>
        public static void Register(string name, string usage, Action<string[]> handler)
        {
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("name");
            lock (gate) commands[name.Trim()] = (usage ?? name, handler);
        }

        /// <summary>While a handler runs: everything after the command name, exactly as typed (e.g. a JSON body).</summary>
        public static string CurrentArguments { get; private set; } = "";

        /// <summary>The usage lines of all registered commands.</summary>
        public static string[] Usages
        {
            get { EnsureBuiltIns(); lock (gate) return commands.Values.Select(c => c.usage).OrderBy(u => u, StringComparer.Ordinal).ToArray(); }
        }

        /// <summary>Runs one command line on the main thread and waits until it has run.
        /// An unknown command prints the usage of all commands.</summary>
        public static void Run(string line)
        {
            EnsureBuiltIns();
            if (string.IsNullOrWhiteSpace(line)) return;
            var words = Split(line.Trim());
            (string usage, Action<string[]> handler) cmd;
            bool known;
            lock (gate) known = commands.TryGetValue(words[0], out cmd);
            if (!known)
            {
                PrintUsage($"unknown command: {words[0]}");
                return;
            }
            var args = words.Skip(1).ToArray();
            var rest = line.Trim().Substring(words[0].Length).TrimStart();
            MainThread.Invoke(() =>
            {
                CurrentArguments = rest;
                try { cmd.handler(args); }
                catch (Exception e) { Console.WriteLine($"[host] command '{words[0]}' failed: {e.Message}"); }
            });
        }

        /// <summary>Prints the usage of all commands, after an optional message.</summary>
        public static void PrintUsage(string message = null)
        {
            if (message != null) Console.WriteLine($"[host] {message}");
            Console.WriteLine("[host] commands:");
            foreach (var u in Usages) Console.WriteLine($"[host]   {u}");
        }

        /// <summary>Starts the reader of standard input (once). At end of input it just stops reading.</summary>
        internal static void StartReader()
        {
            if (Interlocked.Exchange(ref readerStarted, 1) == 1) return;
            EnsureBuiltIns();
            var t = new Thread(() =>
            {
                try
                {
                    string line;
                    while ((line = Console.In.ReadLine()) != null)
                    {
                        try { Run(line); }
                        catch (Exception e) { Console.WriteLine($"[host] {e.Message}"); }
                    }
                }
                catch (Exception e) { Console.WriteLine($"[host] console input stopped: {e.Message}"); }
            }) { IsBackground = true, Name = "host console" };
            t.Start();
        }

        static int builtInsRegistered;

        /// <summary>Registers the commands of this part of the stand-in (AppKit's key, quit, close, open, launch, answer).</summary>
        static void EnsureBuiltIns()
        {
            if (Interlocked.Exchange(ref builtInsRegistered, 1) == 1) return;
            AppKit.HostCommands.RegisterAll();
        }

        /// <summary>Splits a line into words at white space (no quoting: free text is rejoined by the handler,
        /// or read whole from <see cref="CurrentArguments"/>).</summary>
        static string[] Split(string line) => line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
    }
}
