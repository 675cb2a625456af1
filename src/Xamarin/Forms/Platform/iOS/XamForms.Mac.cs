/*
 * Web navigation event kinds and result codes, each enum numbered from 1.
 */
namespace Xamarin.Forms.Platform.iOS
{
    public enum WebNavigationEvent
    {
        Back = 1,
        Forward,
        NewPage,
        Refresh
    }

    public enum WebNavigationResult
    {
        Success = 1,
        Cancel,
        Timeout,
        Failure
    }
}
