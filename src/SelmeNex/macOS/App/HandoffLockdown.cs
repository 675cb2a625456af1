using System;
using System.Linq;
using System.Reactive;
using AutomaticAssessmentConfiguration;
using Foundation;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Services.Application;
using SelmeNex.Domain.Services.Application.Remote;
using Rxns;

namespace SelmeNex.macOS.App
{
    /// <summary>
    /// A macOS startup action that turns off Handoff while the browser runs
    /// </summary>
    public class HandoffLockdown : IStartupAction, IDisposeOnCloseBrowser
    {
        /// <summary>
        /// A title of our action
        /// </summary>
        public string Title => "macOS Lockdown";
        /// <summary>
        /// The error message if we failed
        /// </summary>
        public string FaileMessage => "Failed to apply handoff lockdown";
        
        /// <summary>
        /// Order to run ourselves
        /// </summary>
        public int Priority { get; } = 0;

        /// <summary>
        /// Order to run
        /// </summary>
        public ReplayComponentType ShutdownSequence { get; }

        /// <summary>
        /// Handoff value found before lockdown: "no", "yes", or null once restored or never read.
        /// </summary>
        public string _currentHandoffCfg { get; set; } = null;

        /// <summary>
        /// Fires onstart
        /// </summary>
        public IObservable<Unit> OnStart
        {
            get
            {
                return Rxn.Create(() =>
                {
                    if (!ReplayApp.DEBUG_EnforceOsLockdowns)
                    {
                        return;
                    }
                    
                    DisableHandOffFeature();
                });
            }
        }

        /// <summary>
        /// Writes both Handoff keys, then restarts the Dock. Each script call overwrites
        /// errorDictionary, and the caller's dictionary is never changed.
        /// </summary>
        public void SetHandOffValue(NSDictionary errorDictionary, string handOffValue = "no")
        {
            //Only plain values may reach the shell
            if (handOffValue == null || !handOffValue.All(char.IsLetterOrDigit))
            {
                // The value is spliced into a shell command, so only letters and digits pass. Null
                // or "no; x" becomes "no"; "yes" is kept.
                handOffValue = "no";
            }

            var advertisingSource = "defaults -currentHost write com.apple.coreservices.useractivityd ActivityAdvertisingAllowed -bool " + handOffValue;

            var advertisingAppleScript = new NSAppleScript("do shell script \"" + advertisingSource + "\"");
            advertisingAppleScript.ExecuteAndReturnError(out errorDictionary);

            var receivingSource = "defaults -currentHost write com.apple.coreservices.useractivityd ActivityReceivingAllowed -bool " + handOffValue;

            var receivingAppleScript = new NSAppleScript("do shell script \"" + receivingSource + "\"");
            receivingAppleScript.ExecuteAndReturnError(out errorDictionary);

            // Relaunches the Dock after both keys are written.
            var rebootSource = "do shell script \"killall Dock\"";

            var rebootAppleScript = new NSAppleScript(rebootSource);
            rebootAppleScript.ExecuteAndReturnError(out errorDictionary);
        }

        public void DisableHandOffFeature()
        {
            Logger.LogDebug("Disable HandOff Feature started");

            NSDictionary errorDictionary = null;

            var result =
                new NSAppleScript(
                        "do shell script \"defaults -currentHost read com.apple.coreservices.useractivityd ActivityAdvertisingAllowed -bool no\"")
                    .ExecuteAndReturnError(out errorDictionary);

            // Only "0" is read as disabled. Any other output, including a null result from a
            // failed script, is stored as "yes".
            _currentHandoffCfg = result?.StringValue == "0" ? "no" : "yes";
            
            // Uses the default value "no".
            SetHandOffValue(errorDictionary);

            Logger.LogDebug("Disable HandOff Feature ended");
        }

        public void Dispose()
        {
            // Restores only if DisableHandOffFeature recorded a value. It is cleared afterwards,
            // so a second Dispose does nothing.
            if (!_currentHandoffCfg.IsNullOrWhitespace())
            {
                SetHandOffValue(new NSDictionary(), _currentHandoffCfg);
                _currentHandoffCfg = null;
            }
        }
    }
}
