using System;
using AutomaticAssessmentConfiguration;
using Foundation;
using SelmeNex.Domain.Services.Application;
using SelmeNex.Domain.Services.Application.Remote;
using Rxns;
using Rxns.Logging;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Rxns.Interfaces;

namespace SelmeNex.macOS.App
{
    /// <summary>
    /// Delegate of the assessment session. IsStarted starts false and follows each session
    /// callback.
    /// </summary>
    public class AssessmentModeAdapter : NSObject, IAEAssessmentSessionDelegate
	{
		public readonly ISubject<bool> IsStarted = new BehaviorSubject<bool>(false);

		private AEAssessmentSession _assessmentSession;
		private IDisposable _watchForErrorAndRestart;

        [Export("assessmentSessionDidBegin:")]
		public void DidBegin(AEAssessmentSession session)
		{
			ReplayApp.Logger.LogInfo("Began assessment session");
			IsStarted.OnNext(true);
		}
		
		[Export("assessmentSessionDidEnd:")]
		public void DidEnd(AEAssessmentSession session)
		{
			ReplayApp.Logger.LogInfo("Ended assessment session");
			IsStarted.OnNext(false);
		}
		
		[Export("assessmentSession:failedToBeginWithError:")]
		public void FailedToBegin(AEAssessmentSession session, NSError error)
		{
			ReplayApp.Logger.LogError($"Failed to begin assessment session {error}");
			IsStarted.OnNext(false);
		}
		
		[Export("assessmentSession:wasInterruptedWithError:")]
		public void WasInterrupted(AEAssessmentSession session, NSError error)
		{
			ReplayApp.Logger.LogInfo("Assessment session interrupted");
			IsStarted.OnNext(false);
		}

		public void StartAssessmentSession()
		{
			var assessmentConfiguration = new AEAssessmentConfiguration
			{
				AllowsPredictiveKeyboard = false,
				AllowsSpellCheck = false,
				AllowsKeyboardShortcuts = false,
				AutocorrectMode = AEAutocorrectMode.Disabled
			};

			_assessmentSession = new AEAssessmentSession(assessmentConfiguration);

			// Set before Begin so no callback is missed.
			_assessmentSession.Delegate = this;

			ReplayApp.Logger.LogInfo("Requested to begin assessment event");
			// Skip(1) drops the BehaviorSubject's replayed current value. Every later false,
			// whether from end, failure or interruption, calls Begin again until End disposes this
			// watch.
			_watchForErrorAndRestart = IsStarted.Skip(1).Where(IsStarted => !IsStarted).Do(_ =>
			{
				ReplayApp.Logger.LogError("Detected failure with assessment mode, restarting");
				_assessmentSession.Begin();
			}).Until();

			_assessmentSession.Begin();
		}

		public void End()
		{
			// Must come before End, or DidEnd's false would restart the session.
			_watchForErrorAndRestart?.Dispose();
			_assessmentSession?.End();
		}
    }
}
