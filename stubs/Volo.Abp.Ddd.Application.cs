// Stand-in for ABP's Volo.Abp.Ddd.Application(.Contracts) packages (not served here): the DTOs,
// ApplicationService and CrudAppService that this module builds on, with only the members it calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Authorization;
using Volo.Abp.Authorization.Permissions;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Modularity;
using Volo.Abp.ObjectExtending;
using Volo.Abp.ObjectMapping;
using Volo.Abp.Settings;

namespace Volo.Abp.Application.Dtos
{
    public class ListResultDto<T>
    {
        public IReadOnlyList<T> Items { get; set; }

        public ListResultDto(IReadOnlyList<T> items)
        {
            Items = items;
        }
    }

    public class PagedResultDto<T> : ListResultDto<T>
    {
        public long TotalCount { get; set; }

        public PagedResultDto(long totalCount, IReadOnlyList<T> items) : base(items)
        {
            TotalCount = totalCount;
        }
    }

    /// <summary>Nullable, so that a query string may leave them out (0 and 10 are taken then).</summary>
    public class PagedAndSortedResultRequestDto
    {
        public int? SkipCount { get; set; }
        public int? MaxResultCount { get; set; }
        public string Sorting { get; set; }
    }

    public class ExtensibleEntityDto<TKey> : ExtensibleObject
    {
        public TKey Id { get; set; }
    }
}

namespace Volo.Abp.Application.Services
{
    public abstract class ApplicationService : ITransientDependency
    {
        /// <summary>Set when the service is created (see <see cref="AbpDddApplicationModule"/>).</summary>
        public IAbpLazyServiceProvider LazyServiceProvider { get; set; }
        protected Type LocalizationResource { get; set; }
        protected Type ObjectMapperContext { get; set; }
        /// <summary>
        /// ObjectMapperContext is not read here; ABP resolves the mapper registered for that
        /// context type when it is set.
        /// </summary>
        protected IObjectMapper ObjectMapper => LazyServiceProvider.LazyGetRequiredService<IObjectMapper>();
        protected ISettingProvider SettingProvider => LazyServiceProvider.LazyGetRequiredService<ISettingProvider>();

        protected virtual async Task CheckPolicyAsync(string policyName)
        {
            // Only a null name skips the check here. ABP also skips an empty name, and it checks
            // through its authorization service rather than calling IPermissionChecker directly.
            if (policyName != null && !await LazyServiceProvider.LazyGetRequiredService<IPermissionChecker>().IsGrantedAsync(policyName))
            {
                throw new AbpAuthorizationException(policyName);
            }
        }
    }

    public interface ICrudAppService<TGetOutputDto, in TKey, in TGetListInput, in TCreateInput, in TUpdateInput>
    {
        Task<TGetOutputDto> GetAsync(TKey id);
        Task<PagedResultDto<TGetOutputDto>> GetListAsync(TGetListInput input);
        Task<TGetOutputDto> CreateAsync(TCreateInput input);
        Task<TGetOutputDto> UpdateAsync(TKey id, TUpdateInput input);
        Task DeleteAsync(TKey id);
    }

    public abstract class CrudAppService<TEntity, TGetOutputDto, TKey, TGetListInput, TCreateInput, TUpdateInput>
        : ApplicationService, ICrudAppService<TGetOutputDto, TKey, TGetListInput, TCreateInput, TUpdateInput>
        where TEntity : class, IEntity<TKey>
        where TGetListInput : PagedAndSortedResultRequestDto
    {
        protected IRepository<TEntity, TKey> Repository { get; }
        protected virtual string GetPolicyName { get; set; }
        protected virtual string GetListPolicyName { get; set; }
        protected virtual string CreatePolicyName { get; set; }
        protected virtual string UpdatePolicyName { get; set; }
        protected virtual string DeletePolicyName { get; set; }

        protected CrudAppService(IRepository<TEntity, TKey> repository)
        {
            Repository = repository;
        }

        public virtual async Task<TGetOutputDto> GetAsync(TKey id)
        {
            await CheckPolicyAsync(GetPolicyName);
            return await MapToGetOutputDtoAsync(await Repository.GetAsync(id));
        }

        public virtual async Task<PagedResultDto<TGetOutputDto>> GetListAsync(TGetListInput input)
        {
            await CheckPolicyAsync(GetListPolicyName);
            var query = await CreateFilteredQueryAsync(input);
            var totalCount = query.Count();
            // With no Sorting, this stub applies no order, so paging runs on the database's order;
            // ABP falls back to a default sort.
            if (!input.Sorting.IsNullOrWhiteSpace())
            {
                query = query.OrderBy(input.Sorting);
            }
            var items = new List<TGetOutputDto>();
            foreach (var entity in query.Skip(input.SkipCount ?? 0).Take(input.MaxResultCount ?? 10).ToList())
            {
                items.Add(await MapToGetOutputDtoAsync(entity));
            }
            return new PagedResultDto<TGetOutputDto>(totalCount, items);
        }

        public virtual async Task<TGetOutputDto> CreateAsync(TCreateInput input)
        {
            await CheckPolicyAsync(CreatePolicyName);
            // The id is left to EF Core's Guid key generation here; ABP sets it from its GUID
            // generator when mapping the input.
            var entity = await Repository.InsertAsync(ObjectMapper.Map<TCreateInput, TEntity>(input));
            return await MapToGetOutputDtoAsync(entity);
        }

        public virtual async Task<TGetOutputDto> UpdateAsync(TKey id, TUpdateInput input)
        {
            await CheckPolicyAsync(UpdatePolicyName);
            var entity = ObjectMapper.Map(input, await Repository.GetAsync(id));
            return await MapToGetOutputDtoAsync(await Repository.UpdateAsync(entity));
        }

        public virtual async Task DeleteAsync(TKey id)
        {
            await CheckPolicyAsync(DeletePolicyName);
            await Repository.DeleteAsync(id);
        }

        protected virtual async Task<IQueryable<TEntity>> CreateFilteredQueryAsync(TGetListInput input)
        {
            return await Repository.GetQueryableAsync();
        }

        protected virtual Task<TGetOutputDto> MapToGetOutputDtoAsync(TEntity entity)
        {
            return Task.FromResult(ObjectMapper.Map<TEntity, TGetOutputDto>(entity));
        }
    }

    /// <summary>
    /// ABP fills <see cref="ApplicationService.LazyServiceProvider"/> by property injection, which
    /// plain Microsoft DI lacks: each application service is created through a factory that sets it.
    /// </summary>
    public class AbpDddApplicationModule : AbpModule
    {
        public override void PostConfigureServices(ServiceConfigurationContext context)
        {
            var services = context.Services;
            foreach (var descriptor in services.Where(d => !d.IsKeyedService && typeof(ApplicationService).IsAssignableFrom(d.ImplementationType)).ToList())
            {
                var type = descriptor.ImplementationType;
                services[services.IndexOf(descriptor)] = ServiceDescriptor.Describe(descriptor.ServiceType, provider =>
                {
                    var service = (ApplicationService)ActivatorUtilities.CreateInstance(provider, type);
                    service.LazyServiceProvider = provider.GetRequiredService<IAbpLazyServiceProvider>();
                    return service;
                }, descriptor.Lifetime);
            }
        }
    }
}
