/*
 * Talks to the repository server through IHttpClient with no caching. Each entity type maps to a
 * path named after the type's Name. A single entity maps to Name/escaped-id. A read becomes a GET
 * query with one Id parameter per id. Results are the client's JSON replies, deserialized into the
 * requested type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Automate.HttpClients;
using EvvaLin.Repositories;

namespace EvvaLin.RepositoryAccess
{
    public class RepositoryAccess : IRepositoryAccess
    {
        //Members

        #region

        private readonly IHttpClient _httpClient;

        #endregion

        //Constructor

        #region

        public RepositoryAccess(IHttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        #endregion

        //Private Methods

        #region

        private static string EntityPath<TEntity>(string id)
        {
            // Example: TestEntity with id "a b" gives "TestEntity/a%20b".
            return $"{typeof(TEntity).Name}/{Uri.EscapeDataString(id)}";
        }

        #endregion

        //Public methods

        #region

        public async Task<TEntity> GetByIdAsync<TEntity>(string id, RepositoryQueryOptions options)
        {
            // If the server returns an empty list, FirstOrDefault yields null.
            return (await GetByIdsAsync<TEntity>(new List<string> { id }, options)).FirstOrDefault();
        }

        public async Task<IEnumerable<TEntity>> GetByIdsAsync<TEntity>(List<string> ids, RepositoryQueryOptions options)
        {
            // Example: ids ["1", "2"] give "Id=1&Id=2"; an empty list gives an empty query.
            var query = string.Join("&", ids.Select(id => "Id=" + Uri.EscapeDataString(id)));

            return await _httpClient.SendAsync<List<TEntity>>(HttpMethod.Get, $"{typeof(TEntity).Name}?{query}");
        }

        public async Task<IEnumerable<TEntity>> GetAllAsync<TEntity>(RepositoryQueryOptions options)
        {
            // An empty id list sends "TypeName?" with no Id parameters; the server's reply to that
            // is what is returned as "all".
            return await GetByIdsAsync<TEntity>(new List<string>(), options);
        }


        public async Task<TEntity> AddAsync<TEntity>(TEntity entity, RepositoryAddOptions options)
        {
            return await _httpClient.SendAsync<TEntity>(HttpMethod.Post, typeof(TEntity).Name, entity);
        }

        public async Task<TEntity> UpdateAsync<TEntity>(TEntity entity, RepositoryUpdateOptions options)
        {
            // TEntity needs a public Id property with a non-null value, which is read by
            // reflection and turned into a string.
            var id = typeof(TEntity).GetProperty("Id").GetValue(entity).ToString();

            return await _httpClient.SendAsync<TEntity>(HttpMethod.Put, EntityPath<TEntity>(id), entity);
        }

        public async Task<TEntity> PatchAsync<TEntity>(string id, RepositoryPatchOptions options)
        {
            // Only the changes map is sent as the body, for example {"Name":"patched"}.
            return await _httpClient.SendAsync<TEntity>(HttpMethod.Patch, EntityPath<TEntity>(id), options.Changes);
        }

        public async Task DeleteAsync<TEntity>(string id, RepositoryDeleteOptions options)
        {
            // The reply is read as object and then discarded.
            await _httpClient.SendAsync<object>(HttpMethod.Delete, EntityPath<TEntity>(id));
        }

        #endregion
    }
}
