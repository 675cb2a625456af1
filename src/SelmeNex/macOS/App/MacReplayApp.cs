using System;
using AppKit;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Services.Application.Remote;

namespace SelmeNex.macOS.App
{
    /// <summary>
    /// The start: keeps the arguments and the executable's path, then hands over to AppKit, which
    /// loads the storyboard's app delegate and view controller and runs the main loop.
    /// </summary>
    public static class MacReplayApp
    {
        public static string[] Args { get; private set; }

        public static void Run(string[] args)
        {
            Args = args;
            ReplayApp.OsPath = Environment.ProcessPath;
            NSApplication.Init();
            NSApplication.Main(args);
        }
    }

    public static class KeyCombinationsProvider
    {
        public class KeyCombinationEventArgs : IKeyCombinationEventArgs
        {
            public KeyCombinationEventArgs(KeyCombination combination, object sender)
            {
                Combination = combination;
            }

            public KeyCombination Combination { get; }
        }
    }
}
