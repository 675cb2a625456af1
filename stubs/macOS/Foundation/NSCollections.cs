// Stand-in for the macOS framework Foundation (collections: NSArray, NSDictionary, NSMutableDictionary).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Foundation
{
    [Register("NSArray", true)]
    public partial class NSArray : NSObject, IEnumerable<NSObject>
    {
        readonly List<NSObject> items;

        public NSArray() { items = new List<NSObject>(); }
        protected NSArray(IEnumerable<NSObject> content) { items = new List<NSObject>(content ?? Enumerable.Empty<NSObject>()); }

        public static NSArray FromNSObjects(params NSObject[] items) => new NSArray(items);
        public static NSArray FromObjects(params object[] items) => new NSArray(items.Select(FromObject));
        public static NSArray FromStrings(params string[] items) => new NSArray(items.Select(s => (NSObject)new NSString(s)));
        public static T[] ArrayFromHandle<T>(NSArray array) where T : NSObject => FromArray<T>(array);
        public static T[] FromArray<T>(NSArray array) where T : NSObject => array == null ? null : array.items.OfType<T>().ToArray();

        public nuint Count => (nuint)items.Count;

        public T GetItem<T>(nuint index) where T : NSObject
        {
            if (index >= (nuint)items.Count) throw new IndexOutOfRangeException($"index {index} beyond bounds [0 .. {items.Count}]");
            return items[(int)index] as T;
        }

        public IEnumerator<NSObject> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public override string ToString() => "(" + string.Join(", ", items.Select(i => i?.ToString())) + ")";
    }

    [Register("NSDictionary", true)]
    public partial class NSDictionary : NSObject, IEnumerable<KeyValuePair<NSObject, NSObject>>
    {
        protected readonly Dictionary<NSObject, NSObject> entries = new Dictionary<NSObject, NSObject>();

        public NSDictionary() { }

        public NSDictionary(NSObject key, NSObject value) { entries[key] = value; }

        public NSDictionary(object key, object value) { entries[FromObject(key)] = FromObject(value); }

        public static NSDictionary FromObjectsAndKeys(object[] objects, object[] keys)
        {
            var d = new NSDictionary();
            // Arrays of different lengths are cut to the shorter one here; the Xamarin binding
            // throws ArgumentException when the lengths differ.
            for (var i = 0; i < Math.Min(objects.Length, keys.Length); i++) d.entries[FromObject(keys[i])] = FromObject(objects[i]);
            return d;
        }

        public static NSDictionary FromObjectsAndKeys(NSObject[] objects, NSObject[] keys) =>
            FromObjectsAndKeys(objects.Cast<object>().ToArray(), keys.Cast<object>().ToArray());

        /// <summary>Builds a dictionary from .NET pairs (used by the stand-in, e.g. for Info.plist).</summary>
        internal static NSDictionary FromPairs(IEnumerable<KeyValuePair<string, object>> pairs)
        {
            var d = new NSDictionary();
            foreach (var p in pairs) d.entries[new NSString(p.Key)] = FromObject(p.Value);
            return d;
        }

        public nuint Count => (nuint)entries.Count;
        public NSObject[] Keys => entries.Keys.ToArray();
        public NSObject[] Values => entries.Values.ToArray();

        public NSObject this[NSObject key]
        {
            get => key != null && entries.TryGetValue(key, out var v) ? v : null;
            set { if (this is NSMutableDictionary) entries[key] = value; else throw new NotSupportedException("NSDictionary is immutable"); }
        }

        public NSObject this[NSString key]
        {
            get => this[(NSObject)key];
            set => this[(NSObject)key] = value;
        }

        public NSObject this[string key]
        {
            get => this[new NSString(key)];
            set => this[new NSString(key)] = value;
        }

        public NSObject ObjectForKey(NSObject key) => this[key];
        public bool ContainsKey(NSObject key) => key != null && entries.ContainsKey(key);
        public bool TryGetValue(NSObject key, out NSObject value) => entries.TryGetValue(key, out value);

        public IEnumerator<KeyValuePair<NSObject, NSObject>> GetEnumerator() => entries.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public override string ToString() =>
            "{\n" + string.Concat(entries.Select(e => $"    {e.Key} = {e.Value};\n")) + "}";
    }

    [Register("NSMutableDictionary", true)]
    public partial class NSMutableDictionary : NSDictionary
    {
        public NSMutableDictionary() { }
        public void Add(NSObject key, NSObject value) => entries[key] = value;
        public void SetValueForKey(NSObject value, NSObject key) => entries[key] = value;
        public bool Remove(NSObject key) => entries.Remove(key);
        public void Clear() => entries.Clear();
    }
}
