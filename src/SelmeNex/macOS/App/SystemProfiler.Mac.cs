namespace SelmeNex.macOS.App;

/// <summary>
/// Maps an id to a profile string. Implementations are not shown here.
/// </summary>
public interface IMacSystemProfiler
{
    string ProfileFor(string id);
}
