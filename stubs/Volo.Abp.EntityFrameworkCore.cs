// Stand-in for ABP's Volo.Abp.EntityFrameworkCore package (not served here): a repository over an
// EF Core DbContext that saves on each write.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;

namespace Volo.Abp.Domain.Repositories.EntityFrameworkCore
{
    public class EfCoreRepository<TDbContext, TEntity, TKey>(TDbContext dbContext) : IRepository<TEntity, TKey>, ITransientDependency
        where TDbContext : DbContext
        where TEntity : class, IEntity<TKey>
    {
        protected TDbContext DbContext { get; } = dbContext;

        public Task<IQueryable<TEntity>> GetQueryableAsync()
        {
            return Task.FromResult<IQueryable<TEntity>>(DbContext.Set<TEntity>());
        }

        public async Task<TEntity> GetAsync(TKey id)
        {
            return await DbContext.Set<TEntity>().FindAsync(id) ?? throw new EntityNotFoundException(typeof(TEntity), id);
        }

        public Task<List<TEntity>> GetListAsync(Expression<Func<TEntity, bool>> predicate)
        {
            return DbContext.Set<TEntity>().Where(predicate).ToListAsync();
        }

        public async Task<TEntity> InsertAsync(TEntity entity)
        {
            await InsertManyAsync([entity]);
            return entity;
        }

        public async Task InsertManyAsync(IEnumerable<TEntity> entities)
        {
            DbContext.AddRange(entities);
            // Saves at once on each write; ABP's EfCoreRepository saves here only when autoSave is
            // set, and otherwise leaves saving to the unit of work.
            await DbContext.SaveChangesAsync();
        }

        public async Task<TEntity> UpdateAsync(TEntity entity)
        {
            await UpdateManyAsync([entity]);
            return entity;
        }

        public async Task UpdateManyAsync(IEnumerable<TEntity> entities)
        {
            DbContext.UpdateRange(entities);
            await DbContext.SaveChangesAsync();
        }

        public async Task DeleteAsync(TKey id)
        {
            var entity = await DbContext.Set<TEntity>().FindAsync(id);
            if (entity != null)
            {
                DbContext.Remove(entity);
                await DbContext.SaveChangesAsync();
            }
        }
    }
}
