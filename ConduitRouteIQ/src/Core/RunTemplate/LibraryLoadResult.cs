/*
 * Reports a library load: names added and names already present, counts read live from those two
 * lists, and a RunBatchItem to focus on.
 */
using System.Collections.Generic;
using ConduitRouteIQ.Core;
using ConduitRouteIQ.Core.RunTemplate;

namespace ConduitRouteIQ.Core.RunTemplate
{
    public sealed class LibraryLoadResult
    {
        public List<string> AddedNames = new List<string>();
        public List<string> AlreadyLoadedNames = new List<string>();
        public int AddedCount => AddedNames.Count;
        public int AlreadyLoadedCount => AlreadyLoadedNames.Count;
        public RunBatchItem FocusItem;
    }
}
