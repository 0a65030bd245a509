/*
 * Declares how a cacheable entity type copies an instance and reports its string id.
 */
namespace EvvaLin.RepositoryAccess
{
    public interface ICacheableEntity<TEntity>
    {
        TEntity Copy(TEntity src);

        string GetId(TEntity entity);
    }
}
