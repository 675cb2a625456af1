using AppKit;
using System;
using SelmeNex.Domain.Services.Application;
using SelmeNex.Domain.Services.Application.Remote;
using Foundation;
using SelmeNex.Domain.Interfaces;
using Rxns;
using Rxns.Interfaces;
using System.Reactive;

namespace SelmeNex.macOS.App
{
    /// <summary>
    /// Startup action that turns Handoff off and restores the saved setting on Dispose.
    /// </summary>
    public class HandoffLockdown : IStartupAction, IDisposeOnCloseBrowser
    {
        public string Title => "macOS Lockdown";
        public string FaileMessage => "Failed to apply handoff lockdown";
        public int Priority => 0;
        public ReplayComponentType ShutdownSequence { get; }
        public string _currentHandoffCfg { get; set; }

        public IObservable<Unit> OnStart => Rxn.Create(() =>
        {
            if (ReplayApp.DEBUG_EnforceOsLockdowns) return;

            DisableHandOffFeature();
        });

        public void SetHandOffValue(NSDictionary errorDictionary, string handOffValue = "no")
        {
            // Any value outside these six spellings becomes "no", so only these literals are
            // spliced into the shell command.
            if (handOffValue != "yes" && handOffValue != "no" && handOffValue != "true" && handOffValue != "false" && handOffValue != "1" && handOffValue != "0")
                handOffValue = "no";

            // Both advertising and receiving are written for the current host. The Dock is
            // restarted only after both writes.
            var source = "do shell script \"defaults -currentHost write com.apple.coreservices.useractivityd ActivityAdvertisingAllowed -bool " + handOffValue + "\"";
            var scriptObject = new NSAppleScript(source);
            scriptObject.ExecuteAndReturnError(out errorDictionary);

            source = "do shell script \"defaults -currentHost write com.apple.coreservices.useractivityd ActivityReceivingAllowed -bool " + handOffValue + "\"";
            scriptObject = new NSAppleScript(source);
            scriptObject.ExecuteAndReturnError(out errorDictionary);

            source = "do shell script \"killall Dock\"";
            scriptObject = new NSAppleScript(source);
            scriptObject.ExecuteAndReturnError(out errorDictionary);
        }

        public void DisableHandOffFeature()
        {
            ReplayApp.Logger.LogDebug("Disable HandOff Feature started");

            NSDictionary errorDictionary = null;
            NSAppleEventDescriptor appleEventDescriptor = null;

            // Reads the current advertising setting. A result of "0" is saved as "no". Anything
            // else, including a failed read with a null descriptor, is saved as "yes". Handoff is
            // then always set to "no".
            var source = "do shell script \"defaults -currentHost read com.apple.coreservices.useractivityd ActivityAdvertisingAllowed -bool no\"";
            var scriptObject = new NSAppleScript(source);

            appleEventDescriptor = scriptObject.ExecuteAndReturnError(out errorDictionary);

            if (appleEventDescriptor?.StringValue == "0")
            {
                _currentHandoffCfg = "no";
            }
            else
            {
                _currentHandoffCfg = "yes";
            }

            SetHandOffValue(errorDictionary);

            ReplayApp.Logger.LogDebug("Disable HandOff Feature ended");
        }

        public void Dispose()
        {
            // Restores the setting at most once. Clearing it makes a second Dispose a no-op, and
            // nothing is restored if Handoff was never changed.
            if (_currentHandoffCfg.IsNullOrWhitespace()) return;
            SetHandOffValue(new NSDictionary(), _currentHandoffCfg);
            _currentHandoffCfg = null;
        }
    }
}
