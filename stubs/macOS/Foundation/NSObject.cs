// Stand-in for the macOS framework Foundation (NSObject: the root object, main-thread calls, key-value observing).
using System;
using System.Collections.Generic;
using System.Threading;
using ObjCRuntime;

namespace Foundation
{
    [Flags]
    public enum NSKeyValueObservingOptions : ulong
    {
        New = 1,
        Old = 2,
        OldNew = 3,
        Initial = 4,
        Prior = 8,
    }

    public enum NSKeyValueChange : ulong
    {
        Setting = 1,
        Insertion = 2,
        Removal = 3,
        Replacement = 4,
    }

    /// <summary>One key-value-observing notification.</summary>
    public partial class NSObservedChange
    {
        public NSObservedChange(NSKeyValueChange change, NSObject newValue, NSObject oldValue, bool isPrior = false)
        {
            Change = change; NewValue = newValue; OldValue = oldValue; IsPrior = isPrior;
        }
        public NSKeyValueChange Change { get; }
        public NSObject NewValue { get; }
        public NSObject OldValue { get; }
        public bool IsPrior { get; }
    }

    [Register("NSObject", true)]
    public partial class NSObject : IDisposable
    {
        static long nextHandle = 0x1000;
        readonly object kvoGate = new object();
        List<(string key, NSKeyValueObservingOptions options, Action<NSObservedChange> callback)> observers;
        Dictionary<string, NSObject> values;

        public NSObject()
        {
            Handle = new NativeHandle((IntPtr)Interlocked.Increment(ref nextHandle));
        }

        protected internal NSObject(NativeHandle handle)
        {
            Handle = handle == NativeHandle.Zero ? new NativeHandle((IntPtr)Interlocked.Increment(ref nextHandle)) : handle;
        }

        public NativeHandle Handle { get; protected set; }

        public virtual string Description => ToString();

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing) { }

        /// <summary>Runs the action on the main thread and waits for it (inline when already there).</summary>
        public void InvokeOnMainThread(Action action) => MainThread.Invoke(action);

        /// <summary>Queues the action for the main thread.</summary>
        public void BeginInvokeOnMainThread(Action action) => MainThread.Post(action);

        /// <summary>Key-value coding: stores the value under the key.</summary>
        public virtual void SetValueForKey(NSObject value, NSString key)
        {
            // An unknown key is simply stored here, and ValueForKey gives null for one; on macOS
            // an undefined key raises NSUnknownKeyException.
            var k = key?.ToString() ?? "";
            NSObject old;
            lock (kvoGate)
            {
                values ??= new Dictionary<string, NSObject>();
                values.TryGetValue(k, out old);
                values[k] = value;
            }
            NotifyObservers(k, value, old);
        }

        /// <summary>Key-value coding: the value stored under the key, or null.</summary>
        public virtual NSObject ValueForKey(NSString key)
        {
            lock (kvoGate)
            {
                return values != null && values.TryGetValue(key?.ToString() ?? "", out var v) ? v : null;
            }
        }

        /// <summary>Key-value observing of a key path. Dispose the result to stop observing.</summary>
        public IDisposable AddObserver(string key, NSKeyValueObservingOptions options, Action<NSObservedChange> observer)
        {
            var entry = (key, options, observer);
            lock (kvoGate)
            {
                observers ??= new List<(string, NSKeyValueObservingOptions, Action<NSObservedChange>)>();
                observers.Add(entry);
            }
            // The initial notification carries the current value even without the New option;
            // macOS includes it only when New is also set.
            if (options.HasFlag(NSKeyValueObservingOptions.Initial))
                observer?.Invoke(new NSObservedChange(NSKeyValueChange.Setting, ValueForKey(new NSString(key)), null));
            return new Unsubscriber(() => { lock (kvoGate) observers?.Remove(entry); });
        }

        /// <summary>Tells this object's observers of <paramref name="key"/> about a change.</summary>
        protected internal void NotifyObservers(string key, NSObject newValue, NSObject oldValue, NSKeyValueChange change = NSKeyValueChange.Setting)
        {
            List<(string key, NSKeyValueObservingOptions options, Action<NSObservedChange> callback)> now;
            lock (kvoGate)
            {
                if (observers == null) return;
                now = observers.FindAll(o => o.key == key);
            }
            foreach (var o in now)
            {
                // The Prior option is ignored, so no notification is ever sent before a change,
                // unlike macOS.
                var n = o.options.HasFlag(NSKeyValueObservingOptions.New) ? newValue : null;
                var old = o.options.HasFlag(NSKeyValueObservingOptions.Old) ? oldValue : null;
                o.callback?.Invoke(new NSObservedChange(change, n, old));
            }
        }

        /// <summary>Wraps a .NET value as the NSObject macOS would use (NSString, NSNumber, ...).</summary>
        public static NSObject FromObject(object obj)
        {
            switch (obj)
            {
                case null: return null;
                case NSObject o: return o;
                case string s: return new NSString(s);
                case bool b: return NSNumber.FromBoolean(b);
                case int i: return NSNumber.FromInt32(i);
                case long l: return NSNumber.FromInt64(l);
                case uint ui: return NSNumber.FromInt64(ui);
                case nint ni: return NSNumber.FromInt64(ni);
                case nuint nu: return NSNumber.FromInt64((long)nu);
                case float f: return NSNumber.FromDouble(f);
                case double d: return NSNumber.FromDouble(d);
                case byte[] bytes: return NSData.FromArray(bytes);
                default: return new NSString(obj.ToString());
            }
        }

        sealed class Unsubscriber : IDisposable
        {
            Action onDispose;
            public Unsubscriber(Action onDispose) { this.onDispose = onDispose; }
            public void Dispose() { Interlocked.Exchange(ref onDispose, null)?.Invoke(); }
        }
    }
}
