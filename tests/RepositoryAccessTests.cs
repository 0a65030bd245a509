using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using EvvaLin.Repositories;
using Xunit;

namespace EvvaLin.RepositoryAccess.Tests
{
    [Collection("Repository server")]
    public class RepositoryAccessTests
    {
        private readonly RepositoryAccessCached _repoAccess;

        public RepositoryAccessTests(RepositoryServer server)
        {
            _repoAccess = new RepositoryAccessCached(server.Client);
        }

        private Task<TestEntity> Add(string id)
        {
            return _repoAccess.AddAsync(new TestEntity { Id = id, Name = "first" }, new RepositoryAddOptions());
        }

        private Task<TestEntity> GetById(string id)
        {
            return _repoAccess.GetByIdAsync<TestEntity>(id, new RepositoryQueryOptions());
        }

        [Fact]
        public async Task GetByIdsAndGetAllFetchFromTheServer()
        {
            await Add("fetch-1");
            await Add("fetch-2");

            var byIds = await _repoAccess.GetByIdsAsync<TestEntity>(new List<string> { "fetch-2" }, new RepositoryQueryOptions());
            var all = await _repoAccess.GetAllAsync<TestEntity>(new RepositoryQueryOptions());

            Assert.Equal("fetch-2", byIds.Single().Id);
            Assert.Subset(all.Select(e => e.Id).ToHashSet(), new HashSet<string> { "fetch-1", "fetch-2" });
        }

        [Fact]
        public async Task AddStoresTheEntity()
        {
            Assert.Equal("first", (await Add("add-1")).Name);
            Assert.Equal("first", (await GetById("add-1")).Name);
        }

        [Fact]
        public async Task UpdateReplacesTheEntity()
        {
            await Add("update-1");

            await _repoAccess.UpdateAsync(new TestEntity { Id = "update-1", Name = "updated" }, new RepositoryUpdateOptions());

            Assert.Equal("updated", (await GetById("update-1")).Name);
        }

        [Fact]
        public async Task PatchChangesTheGivenFields()
        {
            await Add("patch-1");
            var options = new RepositoryPatchOptions { Changes = { ["Name"] = "patched" } };

            var patched = await _repoAccess.PatchAsync<TestEntity>("patch-1", options);

            Assert.Equal("patched", patched.Name);
            Assert.Equal("patched", (await GetById("patch-1")).Name);
        }

        [Fact]
        public async Task DeleteRemovesTheEntity()
        {
            await Add("delete-1");

            await _repoAccess.DeleteAsync<TestEntity>("delete-1", new RepositoryDeleteOptions());

            Assert.Null(await GetById("delete-1"));
        }

        [Fact]
        public async Task PatchOrDeleteOfAnUnknownIdThrows()
        {
            await Assert.ThrowsAsync<HttpRequestException>(() => _repoAccess.PatchAsync<TestEntity>("unknown-1", new RepositoryPatchOptions()));
            await Assert.ThrowsAsync<HttpRequestException>(() => _repoAccess.DeleteAsync<TestEntity>("unknown-1", new RepositoryDeleteOptions()));
        }
    }
}
