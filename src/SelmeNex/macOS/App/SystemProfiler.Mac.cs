namespace SelmeNex.macOS.App;

/// <summary>
/// Maps an id (a system_profiler data type) to that profile, as MacSystemProfiler does.
/// </summary>
public interface IMacSystemProfiler
{
    string ProfileFor(string id);
}
