/*
 * Extends repository access with per-entity-type caches: synchronous reads served only from
 * registered caches, direct caching, registration by type, and saving, loading, clearing and
 * local-file checks for registered caches.
 */
using System;
using System.Collections.Generic;
using EvvaLin.Repositories;

namespace EvvaLin.RepositoryAccess
{
    public interface IRepositoryAccessCached : IRepositoryAccess
    {
        TEntity GetByIdCached<TEntity>(string id);

        IEnumerable<TEntity> GetByIdsCached<TEntity>(List<string> ids);

        IEnumerable<TEntity> GetAllCached<TEntity>();

        IEnumerable<string> GetAllIdsCached<TEntity>();

        void CacheEntities<TEntity>(IEnumerable<TEntity> entities);

        void CacheEntity<TEntity>(TEntity entity);

        void RegisterCache<TEntity>(IEntityCache<TEntity> cache);

        /// <summary>
        /// Takes a Type instead of a type argument, which matches how caches are keyed.
        /// </summary>
        bool UnregisterCache(Type entityType);

        void ClearCacheEntity<TEntity>();


        void SaveRegisteredCache<TEntity>();

        void SaveRegisteredCaches();

        void LoadRegisteredCache<TEntity>();

        void LoadRegisteredCaches();


        bool HasLocalCacheFile<TEntity>();
    }
}
