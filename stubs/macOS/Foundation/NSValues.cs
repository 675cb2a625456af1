// Stand-in for the macOS framework Foundation (value objects: NSString, NSNumber, NSData, NSDate).
using System;
using System.IO;
using System.Text;

namespace Foundation
{
    [Register("NSString", true)]
    public partial class NSString : NSObject, IEquatable<NSString>, IComparable<NSString>
    {
        public static readonly NSString Empty = new NSString("");
        readonly string value;

        public NSString() { value = ""; }
        public NSString(string str) { value = str ?? throw new ArgumentNullException(nameof(str)); }

        public nint Length => value.Length;
        public override string ToString() => value;
        public override string Description => value;
        public static implicit operator string(NSString s) => s?.value;
        public static explicit operator NSString(string s) => s == null ? null : new NSString(s);

        public bool Equals(NSString other) => other is not null && other.value == value;
        public override bool Equals(object obj) => obj is NSString s ? s.value == value : obj is string str && str == value;
        public override int GetHashCode() => value.GetHashCode();
        public int CompareTo(NSString other) => string.CompareOrdinal(value, other?.value);
        public static bool operator ==(NSString a, NSString b) => ReferenceEquals(a, b) || (a is not null && a.Equals(b));
        public static bool operator !=(NSString a, NSString b) => !(a == b);
    }

    [Register("NSNumber", true)]
    public partial class NSNumber : NSObject, IEquatable<NSNumber>
    {
        readonly object value;
        NSNumber(object v) { value = v; }
        public NSNumber(bool v) : this((object)v) { }
        public NSNumber(int v) : this((object)v) { }
        public NSNumber(long v) : this((object)v) { }
        public NSNumber(double v) : this((object)v) { }

        public static NSNumber FromBoolean(bool v) => new NSNumber(v);
        public static NSNumber FromInt32(int v) => new NSNumber(v);
        public static NSNumber FromInt64(long v) => new NSNumber(v);
        public static NSNumber FromDouble(double v) => new NSNumber(v);
        public static NSNumber FromNInt(nint v) => new NSNumber((long)v);

        public bool BoolValue => value is bool b ? b : Convert.ToDouble(value) != 0;
        public int Int32Value => value is bool b ? (b ? 1 : 0) : Convert.ToInt32(value);
        public long Int64Value => value is bool b ? (b ? 1 : 0) : Convert.ToInt64(value);
        public nint NIntValue => (nint)Int64Value;
        public double DoubleValue => value is bool b ? (b ? 1 : 0) : Convert.ToDouble(value);

        /// <summary>As macOS prints it: booleans as 1/0.</summary>
        public override string ToString() => value is bool b ? (b ? "1" : "0") : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
        public override string Description => ToString();
        public bool Equals(NSNumber other) => other is not null && other.DoubleValue == DoubleValue;
        public override bool Equals(object obj) => Equals(obj as NSNumber);
        public override int GetHashCode() => DoubleValue.GetHashCode();
        public static implicit operator NSNumber(bool v) => new NSNumber(v);
        public static implicit operator NSNumber(int v) => new NSNumber(v);
        public static implicit operator NSNumber(long v) => new NSNumber(v);
        public static implicit operator NSNumber(double v) => new NSNumber(v);
    }

    [Register("NSData", true)]
    public partial class NSData : NSObject
    {
        readonly byte[] bytes;
        public NSData() { bytes = Array.Empty<byte>(); }
        protected NSData(byte[] data) { bytes = data ?? Array.Empty<byte>(); }

        public static NSData FromArray(byte[] buffer) => new NSData((byte[])buffer.Clone());
        public static NSData FromString(string s) => new NSData(Encoding.UTF8.GetBytes(s ?? ""));
        public static NSData FromFile(string path) => File.Exists(path) ? new NSData(File.ReadAllBytes(path)) : null;

        public nuint Length => (nuint)bytes.Length;
        public byte[] ToArray() => (byte[])bytes.Clone();
        public Stream AsStream() => new MemoryStream(bytes, false);

        /// <summary>
        /// auxiliaryFile is ignored and the bytes are written in place. macOS writes a temporary
        /// file and renames it when the flag is true, which leaves the old file whole if the write
        /// fails.
        /// </summary>
        public bool Save(string file, bool auxiliaryFile)
        {
            try { File.WriteAllBytes(file, bytes); return true; }
            catch { return false; }
        }

        /// <summary>The bytes as UTF-8 text, as Xamarin's NSData.ToString does.</summary>
        public override string ToString() => Encoding.UTF8.GetString(bytes);
    }

    [Register("NSDate", true)]
    public partial class NSDate : NSObject
    {
        static readonly DateTime reference = new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        public NSDate() : this(DateTime.UtcNow) { }
        NSDate(DateTime utc) { Utc = utc; }
        internal DateTime Utc { get; }

        public static NSDate Now => new NSDate(DateTime.UtcNow);
        /// <summary>A date in the distant past (year 1).</summary>
        public static NSDate DistantPast => new NSDate(new DateTime(1, 1, 1, 0, 0, 0, DateTimeKind.Utc));
        public static NSDate DistantFuture => new NSDate(new DateTime(4001, 1, 1, 0, 0, 0, DateTimeKind.Utc));
        public double SecondsSinceReferenceDate => (Utc - reference).TotalSeconds;
        public static explicit operator DateTime(NSDate d) => d.Utc;
        /// <summary>
        /// An Unspecified DateTime is converted as local time here; Xamarin's conversion throws
        /// ArgumentException for one.
        /// </summary>
        public static explicit operator NSDate(DateTime d) => new NSDate(d.ToUniversalTime());
        public override string ToString() => Utc.ToString("yyyy-MM-dd HH:mm:ss +0000");
    }
}
