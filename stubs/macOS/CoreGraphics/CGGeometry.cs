// Stand-in for the macOS framework CoreGraphics (geometry values only; nothing is drawn).
using System;
using System.Runtime.InteropServices;

namespace CoreGraphics
{
    public partial struct CGPoint : IEquatable<CGPoint>
    {
        public static readonly CGPoint Empty = default;
        public CGPoint(NFloat x, NFloat y) { X = x; Y = y; }
        public CGPoint(double x, double y) { X = (NFloat)x; Y = (NFloat)y; }
        public NFloat X { get; set; }
        public NFloat Y { get; set; }
        public bool Equals(CGPoint o) => X == o.X && Y == o.Y;
        public override bool Equals(object obj) => obj is CGPoint p && Equals(p);
        public override int GetHashCode() => HashCode.Combine(X, Y);
        public static bool operator ==(CGPoint a, CGPoint b) => a.Equals(b);
        public static bool operator !=(CGPoint a, CGPoint b) => !a.Equals(b);
        public override string ToString() => $"{{{X}, {Y}}}";
    }

    public partial struct CGSize : IEquatable<CGSize>
    {
        public static readonly CGSize Empty = default;
        public CGSize(NFloat width, NFloat height) { Width = width; Height = height; }
        public CGSize(double width, double height) { Width = (NFloat)width; Height = (NFloat)height; }
        public NFloat Width { get; set; }
        public NFloat Height { get; set; }
        public bool Equals(CGSize o) => Width == o.Width && Height == o.Height;
        public override bool Equals(object obj) => obj is CGSize s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(Width, Height);
        public static bool operator ==(CGSize a, CGSize b) => a.Equals(b);
        public static bool operator !=(CGSize a, CGSize b) => !a.Equals(b);
        public override string ToString() => $"{{{Width}, {Height}}}";
    }

    public partial struct CGRect : IEquatable<CGRect>
    {
        public static readonly CGRect Empty = default;
        public CGRect(NFloat x, NFloat y, NFloat width, NFloat height) { Location = new CGPoint(x, y); Size = new CGSize(width, height); }
        public CGRect(double x, double y, double width, double height) : this((NFloat)x, (NFloat)y, (NFloat)width, (NFloat)height) { }
        public CGRect(CGPoint location, CGSize size) { Location = location; Size = size; }
        public CGPoint Location { get; set; }
        public CGSize Size { get; set; }
        public NFloat X { get => Location.X; set => Location = new CGPoint(value, Location.Y); }
        public NFloat Y { get => Location.Y; set => Location = new CGPoint(Location.X, value); }
        public NFloat Width { get => Size.Width; set => Size = new CGSize(value, Size.Height); }
        public NFloat Height { get => Size.Height; set => Size = new CGSize(Size.Width, value); }
        public NFloat Left => X;
        public NFloat Top => Y;
        public NFloat Right => X + Width;
        public NFloat Bottom => Y + Height;
        public bool IsEmpty => Width <= 0 || Height <= 0;
        public bool Equals(CGRect o) => Location == o.Location && Size == o.Size;
        public override bool Equals(object obj) => obj is CGRect r && Equals(r);
        public override int GetHashCode() => HashCode.Combine(Location, Size);
        public static bool operator ==(CGRect a, CGRect b) => a.Equals(b);
        public static bool operator !=(CGRect a, CGRect b) => !a.Equals(b);
        public override string ToString() => $"{{{Location}, {Size}}}";
    }
}
