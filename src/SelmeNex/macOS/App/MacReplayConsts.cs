/*
 * Mac settings for where the app's pages are served and where its application and user folders
 * live. Each folder setter resolves the given value against a system folder and ensures it exists.
 */
using System;
using Foundation;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Interface;
using SelmeNex.Domain.Services.Application;

namespace SelmeNex.macOS.App
{
    public class MacReplayConsts : SelmeNex.Domain.Interface.ReplayConsts
    {
        private string _appDir;
        private string _userDir;

        /// <summary>
        /// Both pages point at a local server on port 8886, so something must be serving that port
        /// before they load.
        /// </summary>
        public MacReplayConsts()
        {
            SplashHtml = "http://localhost:8886/splash.html";
            IndexHtml = "http://localhost:8886/index.html";
        }

        /// <summary>
        /// Null until first set; each set passes the value and the ApplicationData folder to
        /// Noramlise, hands the result to CreateIfNotExist, and stores what that returns.
        /// </summary>
        public override string AppWorkingDirectory
        {
            get => _appDir;
            set
            {
                _appDir = CreateIfNotExist(Noramlise(value, Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)));
                Logger.LogDebug("appDir", _appDir);
            }
        }

        /// <summary>
        /// Same as AppWorkingDirectory, but resolved against LocalApplicationData instead.
        /// </summary>
        public override string UserWorkingDirectory
        {
            get => _userDir;
            set
            {
                _userDir = CreateIfNotExist(Noramlise(value, Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)));
                Logger.LogDebug("_userDir", _userDir);
            }
        }

    }
}
