// Stand-in for the Rxns library, which cannot be had here: written from its callers only, on System.Reactive.
// The program only constructs these (new InMemoryTapeRepo(_ => new InMemoryTapeSource())) and never calls them.
using System;

namespace Rxns.Playback
{
    public class InMemoryTapeSource
    {
    }

    public class InMemoryTapeRepo
    {
        /// The factory makes the source of a tape from its name.
        public InMemoryTapeRepo(Func<string, InMemoryTapeSource> sourceForTape)
        {
        }
    }
}
