/*
 * Bundles the entity type and the ids involved in one cache change, for the handlers of the cache
 * events.
 */
using System;
using System.Collections.Generic;

namespace EvvaLin.RepositoryAccess
{
    public class CacheStateChange
    {
        public CacheStateChange(Type entityType, List<string> ids)
        {
            EntityType = entityType;
            Ids = ids;
        }

        public Type EntityType { get; }

        public List<string> Ids { get; }
    }
}
