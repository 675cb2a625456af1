using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using AutomaticAssessmentConfiguration;
using Foundation;
using Rxns;

namespace SelmeNex.macOS.App
{
    /// <summary>
    /// The native adapter that talks to the OS API
    /// </summary>
    public class AssessmentModeAdapter : NSObject, IAEAssessmentSessionDelegate
    {
        /// <summary>
        /// On mac is started
        /// </summary>
        public readonly ISubject<bool> IsStarted = new BehaviorSubject<bool>(false);
        /// <summary>
        /// Created in StartAssessmentSession; null until then, which End tolerates.
        /// </summary>
        private AEAssessmentSession _assessmentSession;
        private IDisposable _watchForErrorAndRestart;

        /// <summary>
        /// The assesmsnet sesion began
        /// </summary>
        /// <param name="session"></param>
        [Export("assessmentSessionDidBegin:")]
        public void DidBegin(AEAssessmentSession session)
        {
            // The Export selector strings must match the AEAssessmentSessionDelegate protocol. The
            // C# method names are free to change.
            Domain.Services.Application.Logger.LogInfo("Began assessment session");
            IsStarted.OnNext(true);
        }

        /// <summary>
        /// The session ended
        /// </summary>
        /// <param name="session"></param>
        [Export("assessmentSessionDidEnd:")]
        public void DidEnd(AEAssessmentSession session)
        {
            Domain.Services.Application.Logger.LogInfo("Ended assessment session");
            IsStarted.OnNext(false);
        }

        /// <summary>
        /// We failed to start the session
        /// </summary>
        /// <param name="session"></param>
        /// <param name="error"></param>
        [Export("assessmentSession:failedToBeginWithError:")]
        public void FailedToBegin(AEAssessmentSession session, NSError error)
        {
            Domain.Services.Application.Logger.LogError("Failed to begin assessment session " + error, null);
            // Emitting false here also triggers the restart watcher once it is subscribed.
            IsStarted.OnNext(false);
        }

        /// <summary>
        /// The session was interrupted, so we restart the session
        /// </summary>
        /// <param name="session"></param>
        /// <param name="error"></param>
        [Export("assessmentSession:wasInterruptedWithError:")]
        public void WasInterrupted(AEAssessmentSession session, NSError error)
        {
            Domain.Services.Application.Logger.LogInfo("Assessment session interrupted");
            // Emits false, which the restart watcher turns into a new Begin call.
            IsStarted.OnNext(false);
        }

        /// <summary>
        /// Starts our assessment session
        /// </summary>
        public void StartAssessmentSession()
        {
            //Create a standard assessment configuration
            var cfg = new AEAssessmentConfiguration()
            {
                AllowsKeyboardShortcuts = false,
                AllowsPredictiveKeyboard = false,
                AllowsSpellCheck = false,
                AutocorrectMode = AEAutocorrectMode.None
            };

            // All four settings turn off keyboard shortcuts, prediction, spell check and
            // autocorrect for the session.
            _assessmentSession = new AEAssessmentSession(cfg);

            //Set our delegate for state change events
            _assessmentSession.Delegate = this;

            // The delegate is set above before Begin, so no state callback is missed.
            Domain.Services.Application.Logger.LogInfo("Requested to begin assessment event");

            //If the session stops after it started, we begin it again
            _watchForErrorAndRestart = IsStarted.Skip(1).Where(started => started == false).Do(_ =>
            {
                Domain.Services.Application.Logger.LogError("Detected failure with assessment mode, restarting", null);
                // Restarts the same session object, not a new one.
                _assessmentSession.Begin();
            }).Until();

            // Begin is called only after the watcher is subscribed, so an early failure is caught.
            // Skip(1) drops the BehaviorSubject's replayed current value.
            _assessmentSession.Begin();
        }

        /// <summary>
        /// End our assessment session
        /// </summary>
        public void End()
        {
            // The watcher is disposed before ending, so the DidEnd false does not trigger a
            // restart.
            _watchForErrorAndRestart?.Dispose();
            _assessmentSession?.End();
        }
    }
}
