/*
 * Option types passed to each repository call; only the patch options carry any data.
 */
using System.Collections.Generic;

namespace EvvaLin.Repositories
{
    public class RepositoryQueryOptions
    {
    }

    public class RepositoryAddOptions
    {
    }

    public class RepositoryUpdateOptions
    {
    }

    public class RepositoryPatchOptions
    {
        /// <summary>
        /// Starts empty, so callers can fill it with an initializer such as Changes = { ["Text"] =
        /// value }.
        /// </summary>
        public Dictionary<string, object> Changes { get; set; } = new Dictionary<string, object>();
    }

    public class RepositoryDeleteOptions
    {
    }
}
