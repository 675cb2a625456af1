// Stand-in for the macOS framework ObjCRuntime (Objective-C runtime bridge); nothing native runs here.
using System;

namespace ObjCRuntime
{
    /// <summary>An opaque handle. Here it is a plain number handed out by the stand-in.</summary>
    public readonly partial struct NativeHandle : IEquatable<NativeHandle>
    {
        public static readonly NativeHandle Zero = default;
        readonly IntPtr handle;
        public NativeHandle(IntPtr handle) { this.handle = handle; }
        public IntPtr Handle => handle;
        public static implicit operator IntPtr(NativeHandle h) => h.handle;
        public static implicit operator NativeHandle(IntPtr h) => new NativeHandle(h);
        public static bool operator ==(NativeHandle a, NativeHandle b) => a.handle == b.handle;
        public static bool operator !=(NativeHandle a, NativeHandle b) => a.handle != b.handle;
        public bool Equals(NativeHandle other) => handle == other.handle;
        public override bool Equals(object obj) => obj is NativeHandle h && h.handle == handle;
        public override int GetHashCode() => handle.GetHashCode();
        public override string ToString() => "0x" + handle.ToString("x");
    }

    /// <summary>An Objective-C selector, kept by name.</summary>
    public partial class Selector : IEquatable<Selector>
    {
        public Selector(string name) { Name = name; }
        public string Name { get; }
        public bool Equals(Selector other) => other != null && other.Name == Name;
        public override bool Equals(object obj) => Equals(obj as Selector);
        public override int GetHashCode() => Name?.GetHashCode() ?? 0;
        public override string ToString() => Name;
    }

    public static partial class Constants
    {
        public const string FoundationLibrary = "/System/Library/Frameworks/Foundation.framework/Foundation";
        public const string AppKitLibrary = "/System/Library/Frameworks/AppKit.framework/AppKit";
        public const string CoreFoundationLibrary = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
        public const string ObjectiveCLibrary = "/usr/lib/libobjc.dylib";
    }
}
