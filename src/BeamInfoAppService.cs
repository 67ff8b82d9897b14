/*
 * Provides create, read, update and delete operations for beam records on top of the framework's
 * CrudAppService, with a permission policy on each operation. List queries are narrowed by
 * optional project, unit project, part project, code, type and state filters. The single-entity
 * output mapping adds the names of the linked project, unit project and part project, each fetched
 * through its own repository. A separate method parses a delimited setting into extra property
 * descriptors.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Zalvotia.Ics.BeamManagement.Infos.Dtos;
using Zalvotia.Ics.BeamManagement.Localization;
using Zalvotia.Ics.ProjectManagement.Projects;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories; // for FirstOrDefaultAsync extension
using System.Collections.Generic;
using Microsoft.Extensions.DependencyInjection;

namespace Zalvotia.Ics.BeamManagement.Infos;

public class BeamInfoAppService : CrudAppService<BeamInfo, BeamInfoDto,Guid,BeamInfoGetListInput,CreateBeamInfoDto,UpdateBeamInfoDto>, IBeamInfoAppService
{

    private readonly IBeamInfoRepository _repository;
    
            
 /// <summary>
 /// These repositories are resolved on first use and serve only the name lookups in
 /// MapToGetOutputDtoAsync.
 /// </summary>
 protected IProjectInfoRepository ProjectInfoRepository => LazyServiceProvider.GetRequiredService<IProjectInfoRepository>();
 protected IUnitProjectRepository UnitProjectRepository => LazyServiceProvider.GetRequiredService<IUnitProjectRepository>();
 protected IPartProjectRepository PartProjectRepository => LazyServiceProvider.GetRequiredService<IPartProjectRepository>();
    
    /// <summary>
    /// Reading and listing share the base permission, while create, update and delete each need
    /// their own child permission.
    /// </summary>
    protected override string GetPolicyName { get; set; } = "BeamManagement.BeamInfo";
    protected override string GetListPolicyName { get; set; } = "BeamManagement.BeamInfo";
    protected override string CreatePolicyName { get; set; } = "BeamManagement.BeamInfo.Create";
    protected override string UpdatePolicyName { get; set; } = "BeamManagement.BeamInfo.Update";
    protected override string DeletePolicyName { get; set; } = "BeamManagement.BeamInfo.Delete";
    
        public BeamInfoAppService(IBeamInfoRepository repository)
     : base(repository)
    {
        _repository = repository;
        LocalizationResource = typeof(BeamManagementResource);
        ObjectMapperContext = typeof(BeamManagementApplicationModule);
    }

    /// <summary>
    /// Each filter is applied only when its input is set, and all applied filters combine with AND.
    /// Ids and state must match exactly, while Code and BeamType match as substrings.
    /// </summary>
    protected override async Task<IQueryable<BeamInfo>> CreateFilteredQueryAsync(BeamInfoGetListInput input)
    {
        var queryable= (await base.CreateFilteredQueryAsync(input))
        
            .WhereIf(input.ProjectId!=null,x=>x.ProjectId==input.ProjectId)
        .WhereIf(input.UnitProjectId!=null,x=>x.UnitProjectId==input.UnitProjectId)
        .WhereIf(input.PartProjectId!=null,x=>x.PartProjectId==input.PartProjectId)
            .WhereIf(!input.Code.IsNullOrWhiteSpace(), x => x.Code.Contains(input.Code))
            .WhereIf(!input.BeamType.IsNullOrWhiteSpace(), x => x.BeamType.Contains(input.BeamType))
            .WhereIf(input.CurrentState!=null,x=>x.CurrentState==input.CurrentState)
             ;

        return queryable;
    }

    protected override async Task<BeamInfoDto> MapToGetOutputDtoAsync(BeamInfo entity)
    {
        var dto = await base.MapToGetOutputDtoAsync(entity);
        // Each lookup is a separate query. When no record matches, the name is left as the mapper
        // produced it.
        var project = await ProjectInfoRepository.FirstOrDefaultAsync(_ => _.Id == dto.ProjectId);
        if (project != null)
        {
            dto.ProjectName = project.Name;
        }
        var unitProject = await UnitProjectRepository.FirstOrDefaultAsync(_ => _.Id == dto.UnitProjectId);
        if (unitProject != null)
        {
            dto.UnitProjectName = unitProject.Name;
        }
        var partProject = await PartProjectRepository.FirstOrDefaultAsync(_ => _.Id == dto.PartProjectId);
        if (partProject != null)
        {
            dto.PartProjectName = partProject.Name;
        }
        
        return dto;
    }

    public virtual async Task<ListResultDto<BeamInfoExtraPropertieItemDto>> GetExtraPropertieListAsync()
    {
        var dtos = new List<BeamInfoExtraPropertieItemDto>();
        // Entries are separated by '|' and fields by ','. For example,
        // "Length,len,number|Note,note" yields two items, and the second gets DataType "text".
        var data = await SettingProvider.GetOrNullAsync("Ics.BeamManagement.BeamInfoExtraProperties");
        // A null or empty setting returns an empty list.
        if (!string.IsNullOrEmpty(data))
        {
            var items = data.Split('|');
            foreach (var item in items)
            {
                var parts = item.Split(',');
                // Entries with fewer than two fields are skipped, and any fields after the third
                // are ignored.
                if (parts.Length >= 2)
                {
                    dtos.Add(new BeamInfoExtraPropertieItemDto()
                    {
                        Title = parts[0],
                        Field = parts[1],
                        DataType = parts.Length > 2 ? parts[2] : "text"
                    });
                }
            }
        }
        return new ListResultDto<BeamInfoExtraPropertieItemDto>(dtos);
    }
}
