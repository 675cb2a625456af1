namespace SelmeNex.Domain.Services.Application.HttpProxy
{
    /// <summary>
    /// The proxy credentials form; registered, not shown on macOS.
    /// </summary>
    public class EtoHttpProxyForm
    {
    }
}
