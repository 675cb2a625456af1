/*
 * Supplies the macOS settings for the CRC file check: a root path two directories above the folder
 * holding ReplayApp.OsPath, and a single Mac provider.
 */
using System.IO;
using SelmeNex.App.App;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Services.Application.Remote;

namespace SelmeNex.macOS.App
{
    public class MacFilesToCrcCfg : IFilesToCrcCfg
    {
        public MacFilesToCrcCfg()
        {
            // Path.Join does not normalise, so the dots stay literal: for an OsPath of /A/B/C/app
            // the directory is /A/B/C and RootPath is /A/B/C/../../, which resolves to /A.
            RootPath = Path.Join(new FileInfo(ReplayApp.OsPath).DirectoryName, "/../../");
        }

        public string RootPath { get; set; }

        /// <summary>
        /// Expression-bodied, so each read builds a new array and a new provider instance.
        /// </summary>
        public IFilesToCrcProvider[] CrcProviders => new IFilesToCrcProvider[] { new ReplayMacFilesToCrc() };
    }
}
