// Stand-in for the macOS framework WebKit (the website data store: the stand-in keeps no website data records).
using System;
using System.Linq;
using CoreFoundation;
using Foundation;

namespace WebKit
{
    [Register("WKWebsiteDataRecord", true)]
    public partial class WKWebsiteDataRecord : NSObject
    {
        internal WKWebsiteDataRecord(string displayName) { DisplayName = displayName; }

        public virtual string DisplayName { get; }
    }

    [Register("WKWebsiteDataStore", true)]
    public partial class WKWebsiteDataStore : NSObject
    {
        WKWebsiteDataStore() { }

        public static WKWebsiteDataStore DefaultDataStore { get; } = new WKWebsiteDataStore();

        /// <summary>WebKit's data type names (a set of NSString on macOS; here an NSArray of them).</summary>
        public static NSArray AllWebsiteDataTypes { get; } = NSArray.FromStrings(
            "WKWebsiteDataTypeFetchCache",
            "WKWebsiteDataTypeDiskCache",
            "WKWebsiteDataTypeMemoryCache",
            "WKWebsiteDataTypeOfflineWebApplicationCache",
            "WKWebsiteDataTypeCookies",
            "WKWebsiteDataTypeSessionStorage",
            "WKWebsiteDataTypeLocalStorage",
            "WKWebsiteDataTypeWebSQLDatabases",
            "WKWebsiteDataTypeIndexedDBDatabases",
            "WKWebsiteDataTypeServiceWorkerRegistrations");

        /// <summary>Completes on the main queue with the records held: none here.</summary>
        public void FetchDataRecordsOfTypes(NSArray dataTypes, Action<NSArray> completionHandler)
        {
            Console.WriteLine($"[host] website data: {dataTypes?.Count ?? 0} data types asked for, no records held");
            DispatchQueue.MainQueue.DispatchAsync(() => completionHandler?.Invoke(new NSArray()));
        }

        /// <summary>Removes the records' data (there is none) and completes on the main queue.</summary>
        public void RemoveDataOfTypes(NSArray dataTypes, WKWebsiteDataRecord[] dataRecords, Action completionHandler)
        {
            var names = string.Join(", ", (dataRecords ?? Array.Empty<WKWebsiteDataRecord>()).Select(r => r?.DisplayName));
            Console.WriteLine($"[host] website data: removed {dataRecords?.Length ?? 0} records {names}".TrimEnd());
            DispatchQueue.MainQueue.DispatchAsync(() => completionHandler?.Invoke());
        }
    }
}
