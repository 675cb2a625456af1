/*
 * Builds, once in the constructor, the Mac list of process names that count as prohibited. The
 * list joins the names passed in, the shared exclusions from ReplayProhibitedProcesses and a
 * hard-coded block of bundle identifiers and process names. The command-based and service
 * exclusion lists are always empty here.
 */
using System.Linq;

namespace SelmeNex.macOS.App
{

    /// <summary>
    /// Defines a <see cref="IProhibitedProcesses"/> that is specific to Mac OSX
    /// </summary>
    public class MacProhibitedProcesses : SelmeNex.Domain.Interfaces.IProhibitedProcesses
    {
        /// <summary>
        /// Filled only in the constructor and fixed after; order is the caller's names, then the
        /// shared list, then the built-in block.
        /// </summary>
        public string[] Exclusions { get; }
        /// <summary>
        /// A new empty array on every read; this platform has no command-based exclusions.
        /// </summary>
        public string[] ExclusionsViaCmd => new string[] { };

        /// <summary>
        /// Also empty on every read, as there are no service exclusions here.
        /// </summary>
        public string[] ServiceExclusions => new string[] { };

        /// <summary>
        /// A null argument makes Concat throw, so callers must pass at least an empty array.
        /// </summary>
        public MacProhibitedProcesses(string[] macSpecificProcesses)
        {
            // The block is split on "\n", blank lines dropped and each entry trimmed, so its
            // uneven indentation and any trailing "\r" go away. Entries are not deduplicated and
            // case is kept, so names repeated exactly or in another case stay as separate items,
            // such as a name listed once with a capital letter and once without.
            this.Exclusions = macSpecificProcesses
                .Concat(new SelmeNex.App.App.ReplayProhibitedProcesses().Exclusions)
                .Concat(

                @"com.atomi.activepresenter
com.apowersoft.ScreenRecorder
            com.apowersoft.MacApowerREC
            com.apple.QuickTimePlayerX
            com.techsmith.camtasia2020
            com.google.Chrome
            org.mozilla.firefox
            com.techsmith.relayrecorder
            com.logmein.logmeinguiagent
            com.logmein.GoToMeeting
            com.logmein.GoToMyPC.SystemStatusUIHost
            com.logmein.GoToMyPC
            com.apple.Terminal
            com.skype.skype
            com.microsoft.SkypeForBusiness
            com.monosnap.monosnap
            com.obsproject.obs-studio
            com.realvnc.vncserverui
            us.freshout.RecordIt
            com.apple.Safari
            com.yaoyuping.ScreenRecorderRobotLite
            com.screencastomatic.process
            com.screencastomatic.launcher
            net.telestream.screenflow9
            WSG985FR47.net.telestream.screenflowhelper
            com.edovia.Screens-Connect
            com.edovia.screens4.mac
            com.TechSmith.Snagit2020
            com.teamviewer.Desktop
            com.teamviewer.TeamViewer
            com.TinyTake.TinyTake
            org.videolan.vlc
            com.operasoftware.Opera
            com.microsoft.edgemac
            org.chromium.Chromium
            com.vivaldi.Vivaldi
            com.parallels.toolbox.RecordScreen
            com.parallels.toolbox.RecordArea
            com.apple.screenshot.launcher
            com.brave.Browser
            com.microsoft.teams
org.mozilla.firefox
com.apple.safari
com.google.chrome
com.apple.screencaptureui
screencaptureui
screencapture
com.apple.SiriNCService
com.apple.siri.ClientFlow.ClientScripter
com.apple.siri.embeddedspeech
Siri
com.apple.siri
com.realvnc.odserver
us.zoom.xos
com.apple.FaceTime
com.fiplab.clipboard
com.fiplab.copyclip2
com.realvnc.vncserver_service
com.realvnc.vncserver
com.realvnc.vncserver_agent
com.realvnc.vncviewer
com.apple.controlstrip
com.generalarcade.flycut
com.mac.utility.clipboard.paste
com.fiplab.clipboard
com.wiheads.paste
co.wonderbit.pasta
com.apple.Music
DictationIM
com.apple.inputmethod.ironwood
com.apple.iTunes
com.alfredapp.Alfred
com.runningwithcrayons.Alfred
com.grammarly.ProjectLlama
com.tinyspeck.slackmacgap
WhatsApp
com.microsoft.Excel
com.microsoft.Word
com.microsoft.Powerpoint
com.microsoft.Outlook
com.microsoft.onenote.mac
com.apple.iWork.Keynote
com.apple.iWork.Numbers
com.apple.iWork.Pages
com.apple.PhotoBooth
com.apple.VoiceMemos
com.apple.MobileSMS
com.apple.iMovieApp
org.audacityteam.audacity
com.apple.notes.note
com.apple.Notes
com.apple.ical
com.brave.browser
com.adobe.illustrator
org.R-project.R
org.rstudio.RStudio
com.rstudio.desktop
com.apple.VoiceOver
com.microsoft.teams2
com.slashlos.he3
com.apple.garageband
com.apple.garageband10
ru.keepcoder.Telegram
"
.Split(new[] { "\n" }, System.StringSplitOptions.RemoveEmptyEntries)
.Where(s => !string.IsNullOrWhiteSpace(s))
.Select(s => s.Trim())).ToArray();

        }
    }

}
