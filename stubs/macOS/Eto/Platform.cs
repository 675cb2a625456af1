// Stand-in for Eto.Forms' macOS platform (Eto.Mac.Platform); it registers no handlers and shows nothing here.
namespace Eto.Mac
{
    public class Platform : Eto.Platform
    {
        public override string ID => "macOS";
    }
}
