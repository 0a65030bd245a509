/*
 * Defines two cache contracts: a non-generic one for saving, loading and clearing a whole cache,
 * and a generic one for storing and reading entities by string id.
 */
using System.Collections.Generic;

namespace EvvaLin.RepositoryAccess
{
    public interface IEntityCache
    {
        void SaveCache();

        void LoadCache();

        void ClearCache();

        bool HasLocalCacheFile { get; }
    }

    public interface IEntityCache<TEntity>
    {
        int Count { get; }

        string AddEntity(TEntity entity);

        /// <summary>
        /// When given, cachedIds is filled for the caller, which reads it back to learn which ids
        /// were stored.
        /// </summary>
        void AddEntities(IEnumerable<TEntity> entities, List<string> cachedIds = null);


        bool RemoveEntity(string id);

        TEntity GetEntity(string id);

        List<TEntity> GetEntities();

        List<TEntity> GetEntities(List<string> ids, List<string> notCachedIds = null);

        List<string> GetEntityIdsNotCached(List<string> ids);

        List<string> GetEntityIds();
    }
}
