// Stand-in for the macOS framework Foundation (NSBundle: the app bundle, read from Info.plist beside the executable).
using System;
using System.IO;

namespace Foundation
{
    [Register("NSBundle", true)]
    public partial class NSBundle : NSObject
    {
        static readonly Lazy<NSBundle> main = new Lazy<NSBundle>(() => new NSBundle(AppContext.BaseDirectory));

        /// <summary>The bundle of the running program.</summary>
        public static NSBundle MainBundle => main.Value;

        NSBundle(string executableFolder)
        {
            var folder = Path.GetFullPath(executableFolder).TrimEnd('/');
            if (folder.Length == 0) folder = "/";
            ExecutableFolder = folder;

            // X.app/Contents/MacOS/<executable> -> the bundle is X.app
            var contents = Path.GetDirectoryName(folder);
            var app = contents == null ? null : Path.GetDirectoryName(contents);
            BundlePath = Path.GetFileName(folder) == "MacOS" && Path.GetFileName(contents) == "Contents"
                         && app != null && app.EndsWith(".app", StringComparison.Ordinal)
                ? app
                : folder;

            InfoPlistPath = Path.Combine(folder, "Info.plist");
            if (!File.Exists(InfoPlistPath) && BundlePath != folder && File.Exists(Path.Combine(contents, "Info.plist")))
                InfoPlistPath = Path.Combine(contents, "Info.plist");

            if (File.Exists(InfoPlistPath))
            {
                try { InfoDictionary = PropertyList.ReadDictionary(InfoPlistPath); }
                catch (Exception e)
                {
                    Console.WriteLine($"[host] Info.plist at {InfoPlistPath} could not be read: {e.Message}");
                }
            }
            else
            {
                Console.WriteLine($"[host] no Info.plist beside the executable ({folder})");
            }
            InfoDictionary ??= new NSDictionary();
        }

        internal string ExecutableFolder { get; }
        internal string InfoPlistPath { get; }

        public string BundlePath { get; }
        public NSDictionary InfoDictionary { get; }
        public string BundleIdentifier => InfoDictionary["CFBundleIdentifier"]?.ToString();
        public string ResourcePath => BundlePath == ExecutableFolder ? ExecutableFolder : Path.Combine(BundlePath, "Contents", "Resources");

        public NSObject ObjectForInfoDictionary(string key) => InfoDictionary[key];

        public override string ToString() => $"NSBundle <{BundlePath}> (loaded)";
    }
}
