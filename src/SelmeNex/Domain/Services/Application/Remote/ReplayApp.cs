using System;
using System.Text.RegularExpressions;
using Autofac;
using Rxns;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Models;

namespace SelmeNex.Domain.Services.Application.Remote
{
    public enum ReplayPlatform
    {
        Unknown,
        MacOS
    }

    /// <summary>
    /// The app's settings and the few things every part of it reaches.
    /// </summary>
    public static class ReplayApp
    {
        private static ReplayLaunchLink _launchedWith;

        public static ReplayLogger Logger { get; } = new ReplayLogger();
        public static Rxnx Rxnx { get; } = new Rxnx();
        public static ReplayPlatform Platform { get; set; }
        public static string Name => "SelmeNex";
        public static string OsPath { get; set; }
        public static Action Exit { get; set; }

        public static ReplayLaunchLink LaunchedWith
        {
            get => _launchedWith;
            set
            {
                _launchedWith = value;
                Logger.LogInfo($"Launch link kept: {value}");
            }
        }

#if DEBUG
        public static bool DEBUG_EnforceOsLockdowns = false;
        public static bool DEBUG_EnableDEBUGMODE = true;
#else
        public static bool DEBUG_EnforceOsLockdowns = true;
        public static bool DEBUG_EnableDEBUGMODE = false;
#endif
        public static bool FEATURE_HardwareBackButtonProtection = true;
    }

    public class RemoteModule : AppModule
    {
        public override string Name => "Remote";

        public override void Create(ContainerBuilder cb)
        {
            cb.RegisterType<OsServices>().AsImplementedInterfaces().SingleInstance();
        }
    }

    public static class JsExtensions
    {
        /// <summary>
        /// Drops // line comments and joins the lines, so a script can be sent as one line.
        /// </summary>
        public static string CleanJSCommentsAndLines(this string js)
        {
            return string.Join(" ", Regex.Split(js, "\r?\n")
                .Select(l => Regex.Replace(l, @"^\s*//.*$", "").Trim())
                .Where(l => l.Length > 0));
        }
    }
}
