// Stand-in for the macOS framework AutomaticAssessmentConfiguration (assessment mode: printed, nothing is locked here).
using System;
using CoreFoundation;
using Foundation;

namespace AutomaticAssessmentConfiguration
{
    [Flags]
    public enum AEAutocorrectMode : ulong
    {
        None = 0,
        /// <summary>The other spelling of None (no autocorrection).</summary>
        Disabled = None,
        Spelling = 1 << 0,
        Punctuation = 1 << 1,
    }

    [Register("AEAssessmentConfiguration", true)]
    public partial class AEAssessmentConfiguration : NSObject
    {
        public bool AllowsKeyboardShortcuts { get; set; } = true;
        public bool AllowsPredictiveKeyboard { get; set; } = true;
        public bool AllowsSpellCheck { get; set; } = true;
        public AEAutocorrectMode AutocorrectMode { get; set; } = AEAutocorrectMode.Spelling | AEAutocorrectMode.Punctuation;

        public override string ToString() =>
            $"keyboard shortcuts {(AllowsKeyboardShortcuts ? "on" : "off")}, predictive keyboard {(AllowsPredictiveKeyboard ? "on" : "off")}, " +
            $"spell check {(AllowsSpellCheck ? "on" : "off")}, autocorrect {AutocorrectMode}";
    }

    /// <summary>The session's delegate protocol; every method is optional.</summary>
    public partial interface IAEAssessmentSessionDelegate
    {
        void DidBegin(AEAssessmentSession session) { }
        void DidEnd(AEAssessmentSession session) { }
        void FailedToBegin(AEAssessmentSession session, NSError error) { }
        void WasInterrupted(AEAssessmentSession session, NSError error) { }
    }

    [Register("AEAssessmentSession", true)]
    public partial class AEAssessmentSession : NSObject
    {
        public AEAssessmentSession(AEAssessmentConfiguration configuration) { Configuration = configuration; }

        public AEAssessmentConfiguration Configuration { get; }

        public IAEAssessmentSessionDelegate Delegate { get; set; }

        public bool Active { get; private set; }

        /// <summary>Begins assessment mode; the delegate's DidBegin follows on the main queue.</summary>
        public void Begin()
        {
            Console.WriteLine($"[host] assessment mode begins ({Configuration})");
            // Unlike macOS, where beginning can fail and the delegate then gets FailedToBegin,
            // this stub never fails: it always reports DidBegin and never calls FailedToBegin or
            // WasInterrupted.
            DispatchQueue.MainQueue.DispatchAsync(() =>
            {
                Active = true;
                Delegate?.DidBegin(this);
            });
        }

        /// <summary>Ends assessment mode; the delegate's DidEnd follows on the main queue.</summary>
        public void End()
        {
            Console.WriteLine("[host] assessment mode ends");
            DispatchQueue.MainQueue.DispatchAsync(() =>
            {
                Active = false;
                Delegate?.DidEnd(this);
            });
        }
    }
}
