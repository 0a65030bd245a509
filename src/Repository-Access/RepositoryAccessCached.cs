/*
 * Wraps RepositoryAccess so that each entity read, added, updated or patched through it is stored
 * in the cache registered for its type, and deleted ones are removed. Events are raised only for
 * ids that actually changed. Caches live in a dictionary keyed by entity Type. Registering one
 * starts a one-shot timer whose handler re-fetches every cached id in pages and then re-arms the
 * timer. Cached reads never touch the repository and give empty or default results for
 * unregistered types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Timers;
using Automate.HttpClients;
using EvvaLin.Repositories;

namespace EvvaLin.RepositoryAccess
{
    public class RepositoryAccessCached : IRepositoryAccessCached
    {
        //Members

        #region

        private readonly RepositoryAccess _repoAccess;

        #endregion

        //Events Handlers

        #region

        public event CacheEventHandler OnEntitiesAddedToCache;

        /// <summary>
        /// Both events receive the entity type and the affected ids, and they fire on whichever
        /// thread made the cache change, the refresh task included.
        /// </summary>
        public event CacheEventHandler OnEntitiesRemovedFromCache;

        #endregion

        // Delegates

        #region

        public delegate void CacheEventHandler(CacheStateChange state);

        #endregion

        //Private Members

        #region

        private readonly Dictionary<Type, object> _caches = new Dictionary<Type, object>();

        /// <summary>
        /// Starts disabled and runs once per arming; RegisterCache arms it and each refresh re-arms
        /// it.
        /// </summary>
        private readonly Timer _cacheRefreshTimer = new Timer();

        /// <summary>
        /// With 120 cached ids, a refresh issues three requests of 50, 50 and 20 ids.
        /// </summary>
        private const int RefreshPageSize = 50;

        #endregion

        //Constructor

        #region

        public RepositoryAccessCached(IHttpClient automateHttpClient)
        {
            // Every repository call goes through this inner instance; this class only adds caching
            // around it.
            _repoAccess = new RepositoryAccess(automateHttpClient);

            _cacheRefreshTimer.Interval = 30000;
            _cacheRefreshTimer.Elapsed += OnRefreshCacheEvent;
            // With AutoReset off, the next tick is counted from the end of a refresh, not from the
            // previous tick, so refreshes cannot overlap.
            _cacheRefreshTimer.AutoReset = false;
            _cacheRefreshTimer.Enabled = false;
        }

        #endregion

        //Private Methods

        #region

        private void OnRefreshCacheEvent(object source, ElapsedEventArgs e)
        {
            // Runs the refresh off the timer thread and re-enables the timer only after the whole
            // pass returns.
            Task.Run(() =>
            {
                RefreshCache();
                _cacheRefreshTimer.Enabled = true;
            });
        }
        /// <summary>
        /// Does nothing when no cache is registered for the type or the id was not cached, so the
        /// removal event fires only for real removals.
        /// </summary>
        private void PurgeEntity<TEntity>(string id)
        {
            if (!_caches.TryGetValue(typeof(TEntity), out object cache))
                return;

            if (!((IEntityCache<TEntity>)cache).RemoveEntity(id))
                return;

            OnEntitiesRemovedFromCache?.Invoke(new CacheStateChange(typeof(TEntity), new List<string> { id }));
        }

        /// <summary>
        /// Re-fetching through GetByIdsAsync rather than the inner repository makes the fresh
        /// results overwrite cached copies and raise the added event.
        /// </summary>
        private void RefreshCachePaged<TEntity>()
        {
            var ids = ((IEntityCache<TEntity>)_caches[typeof(TEntity)]).GetEntityIds();

            // Wait blocks the refresh task until each page is done, so pages are fetched one after
            // another.
            foreach (var page in ids.Chunk(RefreshPageSize))
                GetByIdsAsync<TEntity>(page.ToList(), new RepositoryQueryOptions()).Wait();
        }

        #endregion

        //Public methods

        #region

        public void RefreshCache()
        {
            // Any exception, including a failed fetch surfacing from Wait, ends the whole pass
            // silently; caches later in the dictionary are skipped until the next tick.
            try
            {
                foreach (var cache in _caches)
                {

                    // Reflection is needed because the entity type is only known at run time as
                    // the dictionary key, while RefreshCachePaged needs it as a type argument.
                    MethodInfo method = typeof(RepositoryAccessCached).GetMethod("RefreshCachePaged", BindingFlags.Instance | BindingFlags.NonPublic);
                    method = method?.MakeGenericMethod(cache.Key);
                    method?.Invoke(this, new object[] { });
                }
            }
            catch (Exception)
            {

            }
        }

        #region RepositoryAccessCache Extensions

        /// <summary>
        /// For an unregistered type this returns default, which is null for reference types.
        /// </summary>
        public TEntity GetByIdCached<TEntity>(string id)
        {
            if (_caches.TryGetValue(typeof(TEntity), out object cache))
                return ((IEntityCache<TEntity>)cache).GetEntity(id);

            return default(TEntity);
        }

        /// <summary>
        /// Ids missing from the cache are not fetched; the result holds only what the cache
        /// returns.
        /// </summary>
        public IEnumerable<TEntity> GetByIdsCached<TEntity>(List<string> ids)
        {
            if (_caches.TryGetValue(typeof(TEntity), out object cache))
                return ((IEntityCache<TEntity>)cache).GetEntities(ids);

            return new List<TEntity>();
        }

        public IEnumerable<TEntity> GetAllCached<TEntity>()
        {
            return _caches.TryGetValue(typeof(TEntity), out object cache)
                ? ((IEntityCache<TEntity>)cache).GetEntities()
                : new List<TEntity>();
        }

        public IEnumerable<string> GetAllIdsCached<TEntity>()
        {
            return _caches.TryGetValue(typeof(TEntity), out object cache)
                ? ((IEntityCache<TEntity>)cache).GetEntityIds()
                : new List<string>();
        }

        #region Caching

        public void CacheEntities<TEntity>(IEnumerable<TEntity> entities)
        {
            if (!_caches.TryGetValue(typeof(TEntity), out object cache))
                return;

            // The cache fills this list, and an empty result means no event is raised.
            List<string> cachedIds = new List<string>();
            ((IEntityCache<TEntity>)cache).AddEntities(entities, cachedIds);

            if (!cachedIds.Any())
                return;

            OnEntitiesAddedToCache?.Invoke(new CacheStateChange(typeof(TEntity), cachedIds));
        }
        public void CacheEntity<TEntity>(TEntity entity)
        {
            if (!_caches.TryGetValue(typeof(TEntity), out object cache))
                return;

            string id = ((IEntityCache<TEntity>)cache).AddEntity(entity);

            // A null id from AddEntity means nothing was stored, so no event is raised.
            if (id == null)
                return;

            OnEntitiesAddedToCache?.Invoke(new CacheStateChange(typeof(TEntity), new List<string> { id }));
        }

        public void RegisterCache<TEntity>(IEntityCache<TEntity> cache)
        {
            // Registering the same type again replaces the earlier cache.
            _caches[typeof(TEntity)] = cache;
            // The first refresh of a newly registered cache comes one timer interval later.
            _cacheRefreshTimer.Enabled = true;
        }

        public bool UnregisterCache(Type entityType)
        {
            // Returns false when no cache was registered for the type; the timer keeps running.
            return _caches.Remove(entityType);
        }

        #endregion

        #region Local Caching

        public void SaveRegisteredCaches()
        {
            // Each registered object must also implement the non-generic IEntityCache, and a
            // failure in one SaveCache does not stop the others.
            foreach (IEntityCache cache in _caches.Values)
            {
                try
                {
                    cache.SaveCache();
                }
                catch (Exception)
                {

                }
            }
        }

        public void SaveRegisteredCache<TEntity>()
        {
            // Unlike the bulk version, exceptions from SaveCache reach the caller here.
            if (_caches.TryGetValue(typeof(TEntity), out object cache))
                ((IEntityCache)cache).SaveCache();
        }

        public void LoadRegisteredCaches()
        {
            // Errors from one LoadCache are ignored so that the remaining caches still load.
            foreach (IEntityCache cache in _caches.Values)
            {
                try
                {

                    cache.LoadCache();
                }
                catch (Exception)
                {

                }
            }
        }

        public void LoadRegisteredCache<TEntity>()
        {
            // Exceptions from LoadCache reach the caller, and an unregistered type is ignored.
            if (_caches.TryGetValue(typeof(TEntity), out object cache))
                ((IEntityCache)cache).LoadCache();
        }


        public void ClearCacheEntity<TEntity>()
        {
            if (_caches.TryGetValue(typeof(TEntity), out object cache))
                ((IEntityCache)cache).ClearCache();
        }

        public bool HasLocalCacheFile<TEntity>()
        {
            // False for an unregistered type, as well as when the cache reports no local file.
            return _caches.TryGetValue(typeof(TEntity), out object cache) && ((IEntityCache)cache).HasLocalCacheFile;
        }

        #endregion

        #endregion

        #region RepositoryAccess proxies

        public async Task<TEntity> GetByIdAsync<TEntity>(string id, RepositoryQueryOptions options)
        {
            // Reuses the multi-id path so the result is cached as well; it is default when nothing
            // comes back.
            return (await GetByIdsAsync<TEntity>(new List<string> {id}, options)).FirstOrDefault();
        }

        public async Task<IEnumerable<TEntity>> GetByIdsAsync<TEntity>(List<string> ids, RepositoryQueryOptions options)
        {
            var entities = await _repoAccess.GetByIdsAsync<TEntity>(ids, options);
            // The fetched entities are cached before being returned, so a following cached read
            // already sees them.
            CacheEntities(entities);

            return entities;
        }

        public async Task<IEnumerable<TEntity>> GetAllAsync<TEntity>(RepositoryQueryOptions options)
        {
            // Passes an empty id list through the normal id path, so whatever comes back is cached
            // like any id query.
            return await GetByIdsAsync<TEntity>(new List<string>(), options);
        }


        public async Task<TEntity> AddAsync<TEntity>(TEntity entity, RepositoryAddOptions options)
        {
            var added = await _repoAccess.AddAsync<TEntity>(entity, options);
            // The entity returned by the repository is cached, not the one passed in.
            CacheEntity(added);

            return added;
        }

        public async Task<TEntity> UpdateAsync<TEntity>(TEntity entity, RepositoryUpdateOptions options)
        {
            var updated = await _repoAccess.UpdateAsync<TEntity>(entity, options);
            CacheEntity(updated);

            return updated;
        }

        public async Task<TEntity> PatchAsync<TEntity>(string id, RepositoryPatchOptions options)
        {
            var patched = await _repoAccess.PatchAsync<TEntity>(id, options);
            CacheEntity(patched);

            return patched;
        }


        public async Task DeleteAsync<TEntity>(string id, RepositoryDeleteOptions options)
        {
            await _repoAccess.DeleteAsync<TEntity>(id, options);
            // Purging happens only after the delete completes; if the delete throws, the cached
            // entity stays.
            PurgeEntity<TEntity>(id);
        }

        #endregion

        #endregion
    }
}
