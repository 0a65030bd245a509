/*
 * Integration tests that run RepositoryAccessCached against the live server from the
 * RepositoryServer fixture. Each test changes entities through the cached access. It then compares
 * three things: what the server holds, read through an uncached RepositoryAccess; what the cache
 * holds; and the ids reported by the cache events. xUnit builds a new instance for each test, so
 * the event lists and the cache file start fresh. The server is shared by the whole collection, so
 * each test uses ids of its own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using EvvaLin.Repositories;
using Xunit;

namespace EvvaLin.RepositoryAccess.Tests
{
    /// <summary>
    /// This name ties the class to the RepositoryServer collection fixture, which xUnit passes to
    /// the constructor.
    /// </summary>
    [Collection("Repository server")]
    public class RepositoryAccessTests
    {
        private readonly RepositoryAccessCached _repoAccess;

        /// <summary>
        /// This uncached access reads the server's real state and can change it behind the cache's
        /// back.
        /// </summary>
        private readonly RepositoryAccess _server;

        /// <summary>
        /// Records the ids from every added event in order, keeping duplicates.
        /// </summary>
        private readonly List<string> _added = new List<string>();

        private readonly List<string> _removed = new List<string>();

        public RepositoryAccessTests(RepositoryServer server)
        {
            var cacheFile = Path.Combine(AppContext.BaseDirectory, "TestEntity.json");
            // Deleting the file stops a save from another test leaking in; File.Delete does not
            // throw when the file is absent.
            File.Delete(cacheFile);
            _server = new RepositoryAccess(server.Client);
            _repoAccess = new RepositoryAccessCached(server.Client);
            _repoAccess.RegisterCache(new EntityCache<TestEntity>(new TestEntity(), cacheFile));
            _repoAccess.OnEntitiesAddedToCache += state => _added.AddRange(state.Ids);
            _repoAccess.OnEntitiesRemovedFromCache += state => _removed.AddRange(state.Ids);
        }

        private Task<TestEntity> Add(string id)
        {
            // Every test entity starts with Name "first", which later assertions compare against.
            return _repoAccess.AddAsync(new TestEntity { Id = id, Name = "first" }, new RepositoryAddOptions());
        }

        private async Task<string> ServerName(string id)
        {
            // Gives null when the server has no entity with that id.
            return (await _server.GetByIdAsync<TestEntity>(id, new RepositoryQueryOptions()))?.Name;
        }

        private string CachedName(string id)
        {
            return _repoAccess.GetByIdCached<TestEntity>(id)?.Name;
        }

        [Fact]
        public async Task GetByIdsAndGetAllFetchAndCache()
        {
            await Add("fetch-1");
            await Add("fetch-2");

            var byIds = await _repoAccess.GetByIdsAsync<TestEntity>(new List<string> { "fetch-2" }, new RepositoryQueryOptions());
            // Trace: the two adds report fetch-1 and fetch-2, and fetching fetch-2 again reports
            // it a second time. This is checked before GetAll, which could add more ids.
            Assert.Equal(new[] { "fetch-1", "fetch-2", "fetch-2" }, _added);
            var all = await _repoAccess.GetAllAsync<TestEntity>(new RepositoryQueryOptions());

            Assert.Equal("fetch-2", byIds.Single().Id);
            // Contains is used because the shared server also holds entities from other tests.
            Assert.Contains(all, e => e.Id == "fetch-1");
        }

        [Fact]
        public async Task AddStoresAndCaches()
        {
            Assert.Equal("first", (await Add("add-1")).Name);

            Assert.Equal("first", await ServerName("add-1"));
            Assert.Equal("first", CachedName("add-1"));
            Assert.Equal(new[] { "add-1" }, _added);
        }

        [Fact]
        public async Task UpdateReplacesAndCaches()
        {
            await Add("update-1");

            // A fresh instance with the same id is sent, not the one Add returned.
            await _repoAccess.UpdateAsync(new TestEntity { Id = "update-1", Name = "updated" }, new RepositoryUpdateOptions());

            Assert.Equal("updated", await ServerName("update-1"));
            Assert.Equal("updated", CachedName("update-1"));
        }

        [Fact]
        public async Task PatchChangesTheGivenFieldsAndCaches()
        {
            await Add("patch-1");
            var options = new RepositoryPatchOptions { Changes = { ["Name"] = "patched" } };

            Assert.Equal("patched", (await _repoAccess.PatchAsync<TestEntity>("patch-1", options)).Name);

            Assert.Equal("patched", await ServerName("patch-1"));
            Assert.Equal("patched", CachedName("patch-1"));
        }

        [Fact]
        public async Task DeleteRemovesAndPurges()
        {
            await Add("delete-1");

            await _repoAccess.DeleteAsync<TestEntity>("delete-1", new RepositoryDeleteOptions());

            // Null here depends on the server answering the id query for a deleted id with an
            // empty list.
            Assert.Null(await ServerName("delete-1"));
            Assert.Null(CachedName("delete-1"));
            Assert.Equal(new[] { "delete-1" }, _removed);
        }

        [Fact]
        public async Task PatchOrDeleteOfAnUnknownIdThrows()
        {
            // Failure statuses surface as HttpRequestException from EnsureSuccessStatusCode in the
            // client.
            await Assert.ThrowsAsync<HttpRequestException>(() => _repoAccess.PatchAsync<TestEntity>("unknown-1", new RepositoryPatchOptions()));
            await Assert.ThrowsAsync<HttpRequestException>(() => _repoAccess.DeleteAsync<TestEntity>("unknown-1", new RepositoryDeleteOptions()));
        }

        [Fact]
        public async Task CachedReadsGiveWhatTheCacheHolds()
        {
            await Add("read-1");
            await Add("read-2");

            Assert.Equal("first", CachedName("read-1"));
            // "not-cached" was never added, so only read-2 comes back.
            Assert.Equal("read-2", _repoAccess.GetByIdsCached<TestEntity>(new List<string> { "read-2", "not-cached" }).Single().Id);
            Assert.Equal(new[] { "read-1", "read-2" }, _repoAccess.GetAllCached<TestEntity>().Select(e => e.Id));
            Assert.Equal(new[] { "read-1", "read-2" }, _repoAccess.GetAllIdsCached<TestEntity>());
        }

        [Fact]
        public async Task AnUnregisteredTypeIsNotCached()
        {
            // Returns true because the constructor registered this type.
            Assert.True(_repoAccess.UnregisterCache(typeof(TestEntity)));
            await Add("unregistered-1");

            // The add still reaches the server, but with no registered cache no added event is
            // raised.
            Assert.Empty(_added);
            Assert.Null(CachedName("unregistered-1"));
            Assert.Empty(_repoAccess.GetByIdsCached<TestEntity>(new List<string> { "unregistered-1" }));
            Assert.Empty(_repoAccess.GetAllCached<TestEntity>());
            Assert.Empty(_repoAccess.GetAllIdsCached<TestEntity>());
        }

        [Fact]
        public async Task SavedCacheLoadsBackAfterClear()
        {
            await Add("save-1");
            // False because the constructor deleted the file and nothing has been saved yet.
            Assert.False(_repoAccess.HasLocalCacheFile<TestEntity>());

            _repoAccess.SaveRegisteredCaches();
            _repoAccess.ClearCacheEntity<TestEntity>();
            Assert.Null(CachedName("save-1"));
            _repoAccess.LoadRegisteredCaches();

            Assert.True(_repoAccess.HasLocalCacheFile<TestEntity>());
            Assert.Equal("first", CachedName("save-1"));
        }

        [Fact]
        public async Task ChangingAReadEntityLeavesTheCache()
        {
            await Add("copy-1");

            _repoAccess.GetByIdCached<TestEntity>("copy-1").Name = "changed";

            // Still "first" because reads hand out copies, so changing the returned object leaves
            // the cached one alone.
            Assert.Equal("first", CachedName("copy-1"));
        }

        [Fact]
        public async Task RefreshCacheTakesTheServersChanges()
        {
            await Add("refresh-1");
            // The change goes through the uncached access, so the cache still holds "first" until
            // RefreshCache runs.
            await _server.UpdateAsync(new TestEntity { Id = "refresh-1", Name = "changed" }, new RepositoryUpdateOptions());

            _repoAccess.RefreshCache();

            Assert.Equal("changed", CachedName("refresh-1"));
        }
    }
}
