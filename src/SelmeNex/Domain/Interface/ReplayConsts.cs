using System.IO;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Services.Application.Remote;

namespace SelmeNex.Domain.Interface
{
    /// <summary>
    /// The pages and folders of the app. The working folders are named after the app and made under
    /// the user's data folders.
    /// </summary>
    public abstract class ReplayConsts : IReplayAppConsts
    {
        protected ReplayConsts()
        {
            AppWorkingDirectory = ReplayApp.Name;
            UserWorkingDirectory = ReplayApp.Name;
        }

        public string SplashHtml { get; set; }
        public string IndexHtml { get; set; }
        public string LogoUrl { get; set; }
        public float Width { get; set; }
        public float Height { get; set; }
        public string[] args { get; set; }
        public abstract string AppWorkingDirectory { get; set; }
        public abstract string UserWorkingDirectory { get; set; }

        protected static string Noramlise(string path, string root) => Path.GetFullPath(Path.Combine(root, path));

        protected static string CreateIfNotExist(string dir)
        {
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
