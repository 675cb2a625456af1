using System;
using System.IO;
using System.Reactive;
using Foundation;
using SelmeNex.Domain.Interfaces;
using Rxns;
using SelmeNex.Domain.Services.Application;
using WebKit;

namespace SelmeNex.macOS.App
{
    public class macOSCleanCacheManager : ICleanCacheManager
    {
        public bool ShouldCleanCurrentProfileOnBeforeStartup()
        {
            // Always false, so the profile is never cleaned before startup on macOS.
            return false;
        }

        public void OnShutdownComplete()
        {
        }

        public void OnStartupComplete()
        {
        }

        public IObservable<Unit> CleanCache(string url = null)
        {
            return Rxn.Create(() =>
            {
                Logger.LogDebug("Cleaning WKWebView cache");
                // DistantPast as the cutoff removes every cookie in shared storage.
                NSHttpCookieStorage.SharedStorage.RemoveCookiesSinceDate(NSDate.DistantPast);
                //https://stackoverflow.com/questions/50377473/how-can-i-clear-the-wkwebview-cache-in-xamarin-forms
                WKWebsiteDataStore.DefaultDataStore.FetchDataRecordsOfTypes(WKWebsiteDataStore.AllWebsiteDataTypes, (NSArray records) =>
                {
                    for (nuint i = 0; i < records.Count; i++)
                    {
                        var record = records.GetItem<WKWebsiteDataRecord>(i);
                        WKWebsiteDataStore.DefaultDataStore.RemoveDataOfTypes(WKWebsiteDataStore.AllWebsiteDataTypes, new WKWebsiteDataRecord[] { record }, () =>
                        {
                            Logger.LogDebug($"Cache {record.DisplayName}", "Deleted");
                        });
                    }
                });

                // Runs right away, not after the fetch callback.
                NSUrlCache.SharedCache.RemoveAllCachedResponses();
            });
        }
    }

}
