/*
 * Holds one entity type in memory, keyed by the id that the ICacheableEntity helper reports. Each
 * entity is stored as a copy and returned as a copy, so changes made by callers never reach the
 * cache. Every dictionary access takes _lock. SaveCache writes a JSON list to the file. LoadCache
 * reads that list back through AddEntities, which adds to what is held: it replaces entries with
 * the same id and keeps the rest.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace EvvaLin.RepositoryAccess
{
    public class EntityCache<TEntity> : IEntityCache, IEntityCache<TEntity>
    {
        //Members

        #region

        private readonly ICacheableEntity<TEntity> _cacheable;

        private readonly string _localCacheFile;

        /// <summary>
        /// There is one entry per id, so adding an entity whose id is already present replaces the
        /// stored copy.
        /// </summary>
        private readonly Dictionary<string, TEntity> _entities = new Dictionary<string, TEntity>();

        /// <summary>
        /// A C# lock can be taken again by the thread that holds it, which lets GetEntities(ids)
        /// call GetEntity and GetEntityIdsNotCached while already inside the lock.
        /// </summary>
        private readonly object _lock = new object();

        #endregion

        //Constructor

        #region

        public EntityCache(ICacheableEntity<TEntity> cacheable, string localCacheFile)
        {
            _cacheable = cacheable;
            _localCacheFile = localCacheFile;
        }

        #endregion

        //Public methods

        #region

        public int Count
        {
            get { lock (_lock) return _entities.Count; }
        }

        public bool HasLocalCacheFile
        {
            get { return File.Exists(_localCacheFile); }
        }

        public string AddEntity(TEntity entity)
        {
            // A null entity stores nothing and returns null, which AddEntities treats as "not
            // cached".
            if (entity == null)
                return null;

            var id = _cacheable.GetId(entity);
            lock (_lock)
                _entities[id] = _cacheable.Copy(entity);

            return id;
        }

        public void AddEntities(IEnumerable<TEntity> entities, List<string> cachedIds = null)
        {
            foreach (var entity in entities)
            {
                // cachedIds gets only the ids actually stored, in input order; a repeated entity
                // adds its id twice.
                var id = AddEntity(entity);
                if (id != null)
                    cachedIds?.Add(id);
            }
        }

        public bool RemoveEntity(string id)
        {
            lock (_lock)
                return _entities.Remove(id);
        }

        public TEntity GetEntity(string id)
        {
            lock (_lock)
                return _entities.TryGetValue(id, out var entity) ? _cacheable.Copy(entity) : default(TEntity);
        }

        public List<TEntity> GetEntities()
        {
            lock (_lock)
                return _entities.Values.Select(_cacheable.Copy).ToList();
        }

        public List<TEntity> GetEntities(List<string> ids, List<string> notCachedIds = null)
        {
            lock (_lock)
            {
                notCachedIds?.AddRange(GetEntityIdsNotCached(ids));
                // Results follow the order of ids. Example: ids [a, x] with only a cached adds [x]
                // to notCachedIds and returns [copy of a].
                return ids.Where(_entities.ContainsKey).Select(GetEntity).ToList();
            }
        }

        public List<string> GetEntityIdsNotCached(List<string> ids)
        {
            lock (_lock)
                return ids.Where(id => !_entities.ContainsKey(id)).ToList();
        }

        public List<string> GetEntityIds()
        {
            lock (_lock)
                return _entities.Keys.ToList();
        }

        public void SaveCache()
        {
            // The copies are taken under the lock, and the file is written after the lock is
            // released.
            File.WriteAllText(_localCacheFile, JsonConvert.SerializeObject(GetEntities()));
        }

        public void LoadCache()
        {
            // File.ReadAllText throws if the file is missing; HasLocalCacheFile lets callers check
            // first.
            AddEntities(JsonConvert.DeserializeObject<List<TEntity>>(File.ReadAllText(_localCacheFile)));
        }

        public void ClearCache()
        {
            lock (_lock)
                _entities.Clear();
        }

        #endregion
    }
}
