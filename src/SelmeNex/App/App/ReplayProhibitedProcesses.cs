using SelmeNex.Domain.Interfaces;

namespace SelmeNex.App.App
{
    /// <summary>
    /// The apps that no platform allows during an exam, by the names they run under everywhere.
    /// </summary>
    public class ReplayProhibitedProcesses : IProhibitedProcesses
    {
        public string[] Exclusions => new[] { "TeamViewer", "AnyDesk", "Discord", "Skype", "zoom.us", "obs" };
    }

    public class ReplayMacFilesToCrc : IFilesToCrcProvider
    {
    }
}
