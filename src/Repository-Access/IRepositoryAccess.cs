/*
 * Defines the async repository operations, generic over entity type: reading one, several or all
 * entities, and adding, updating, patching and deleting, each with its own options type.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using EvvaLin.Repositories;

namespace EvvaLin.RepositoryAccess
{
    public interface IRepositoryAccess
    {
        Task<TEntity> GetByIdAsync<TEntity>(string id, RepositoryQueryOptions options);

        Task<IEnumerable<TEntity>> GetByIdsAsync<TEntity>(List<string> ids, RepositoryQueryOptions options);

        Task<IEnumerable<TEntity>> GetAllAsync<TEntity>(RepositoryQueryOptions options);


        Task<TEntity> AddAsync<TEntity>(TEntity entity, RepositoryAddOptions options);

        Task<TEntity> UpdateAsync<TEntity>(TEntity entity, RepositoryUpdateOptions options);

        /// <summary>
        /// Patch takes only an id, so what to change has to travel in the options.
        /// </summary>
        Task<TEntity> PatchAsync<TEntity>(string id, RepositoryPatchOptions options);

        Task DeleteAsync<TEntity>(string id, RepositoryDeleteOptions options);
    }
}
