// Stand-in for ABP's Volo.Abp.Ddd.Domain package (not served here): the entity, aggregate root and
// repository types that this module calls, and nothing more.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Volo.Abp.Data;

namespace Volo.Abp.Domain.Entities
{
    public interface IEntity<TKey>
    {
        TKey Id { get; }
    }

    public abstract class Entity<TKey> : IEntity<TKey>
    {
        public virtual TKey Id { get; protected set; }
    }

    public abstract class AggregateRoot<TKey> : Entity<TKey>, IHasExtraProperties
    {
        /// <summary>
        /// The setter is public here; ABP's AggregateRoot keeps it protected and also adds a
        /// concurrency stamp.
        /// </summary>
        public virtual ExtraPropertyDictionary ExtraProperties { get; set; } = new();
    }

    public class EntityNotFoundException : Exception
    {
        public EntityNotFoundException(Type entityType, object id)
            : base($"No {entityType.Name} with id {id}")
        {
        }
    }
}

namespace Volo.Abp.Domain.Repositories
{
    using Volo.Abp.Domain.Entities;

    public interface IRepository<TEntity, TKey> where TEntity : class, IEntity<TKey>
    {
        Task<IQueryable<TEntity>> GetQueryableAsync();
        /// <summary>Throws <see cref="EntityNotFoundException"/> when there is no entity with this id.</summary>
        Task<TEntity> GetAsync(TKey id);
        Task<List<TEntity>> GetListAsync(Expression<Func<TEntity, bool>> predicate);
        Task<TEntity> InsertAsync(TEntity entity);
        Task InsertManyAsync(IEnumerable<TEntity> entities);
        Task<TEntity> UpdateAsync(TEntity entity);
        Task UpdateManyAsync(IEnumerable<TEntity> entities);
        Task DeleteAsync(TKey id);
    }

    public static class RepositoryAsyncExtensions
    {
        public static async Task<TEntity> FirstOrDefaultAsync<TEntity, TKey>(
            this IRepository<TEntity, TKey> repository, Expression<Func<TEntity, bool>> predicate)
            where TEntity : class, IEntity<TKey>
        {
            return (await repository.GetQueryableAsync()).FirstOrDefault(predicate);
        }
    }
}
