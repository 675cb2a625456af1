using System;
using System.Linq;
using SelmeNex.Domain.Interfaces;

namespace SelmeNex.macOS.App
{
    /// <summary>
    /// Every path of GetStatus emits not charging, level 0 and time left 0.
    /// </summary>
    public class MacBatteryService : IBatteryStatusProvider
    {
        private readonly IReplayUIThread _ui;

        public MacBatteryService(IReplayUIThread ui)
        {
            _ui = ui;
        }
        public IObservable<BatteryStatus> GetStatus()
        {
            bool? isCharging = false;
            float? level = 0f;
            int? timeLeft = 0;

            // Built on the UI thread. An exception there still yields the same default status.
            return _ui.InvokeOnUiThread("BatteryStatus", () =>
            {
                try
                {
                    string m = null;

                    if (m == null)
                    {
                        return new BatteryStatus(isCharging, level, timeLeft);
                    }

                    m.ToArray().FirstOrDefault();

                    return new BatteryStatus(isCharging, level, timeLeft);
                }
                catch (Exception)
                {
                    return new BatteryStatus(isCharging, level, timeLeft);
                }

            });
        }
    }
}
