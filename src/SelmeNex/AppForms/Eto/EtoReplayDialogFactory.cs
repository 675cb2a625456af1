using SelmeNex.Domain.Interfaces;

namespace SelmeNex.AppForms.Eto
{
    /// <summary>
    /// Makes the app's forms on the window it is given, on the platform set at start.
    /// </summary>
    public class EtoReplayDialogFactory : IReplayUIFormFactory
    {
        public static global::Eto.Platform PlatformBoostrapper { get; set; }

        private readonly IReplayUIThread _ui;
        private object _mainWindow;

        public EtoReplayDialogFactory(IReplayUIThread ui)
        {
            _ui = ui;
        }

        public void SetMainWindow(object control)
        {
            _mainWindow = control;
        }
    }
}
