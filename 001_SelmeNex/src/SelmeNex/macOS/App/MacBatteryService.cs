using System;
using SelmeNex.Domain.Interfaces;
using Rxns;
using Rxns.Interfaces;
using System.Reactive.Linq;

namespace SelmeNex.macOS.App
{
    public class MacBatteryService : IBatteryStatusProvider
    {
        private readonly IReplayUIThread _ui;

        public MacBatteryService(IReplayUIThread ui)
        {
            _ui = ui;
        }

        /// <summary>
        /// Always emits not charging, level 0 and time left 0, built on the UI thread.
        /// </summary>
        public IObservable<BatteryStatus> GetStatus()
        {

            bool? isCharging = false;
            float? level = 0;
            int? timeLeft = 0;


            return _ui.InvokeOnUiThread("BatteryStatus", () =>
                {
                    return new BatteryStatus(isCharging, level, timeLeft);

                }, false);
        }
    }
}
