/*
 * CRUD application service for beam records, built on ABP's CrudAppService with the beam
 * repository as its store. List queries narrow the base query with optional project, unit project,
 * part project, code, beam type and state filters. Output DTOs built through the mapping override
 * get project, unit project and part project names filled in from their own repositories. A
 * separate method parses a setting string into descriptors for extra beam properties.
 */
using Zalvotia.Ics.BeamManagement.Infos.Dtos;
using Zalvotia.Ics.BeamManagement.Localization;
using Zalvotia.Ics.ProjectManagement.Projects;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;

namespace Zalvotia.Ics.BeamManagement.Infos;

public class SuperBeamInfoAppService : CrudAppService<
    BeamInfo, //The Beam entity
    BeamInfoDto, //Used to show beams
    Guid, //Primary key of the Beam entity
    BeamInfoGetListInput, //Used for paging/sorting
    CreateBeamInfoDto, //Used to create
    UpdateBeamInfoDto>, //Used to update
    ISuperBeamInfoAppService
{
    private readonly IBeamInfoRepository _repository;
    /// <summary>
    /// These repositories are resolved through LazyServiceProvider rather than the constructor, so
    /// the constructor takes only the beam repository.
    /// </summary>
    protected IProjectInfoRepository ProjectInfoRepository => LazyServiceProvider.GetRequiredService<IProjectInfoRepository>();
    protected IUnitProjectRepository UnitProjectRepository => LazyServiceProvider.GetRequiredService<IUnitProjectRepository>();
    protected IPartProjectRepository PartProjectRepository => LazyServiceProvider.GetRequiredService<IPartProjectRepository>();
    public SuperBeamInfoAppService(IBeamInfoRepository repository) : base(repository)
    {
        _repository = repository;
        LocalizationResource = typeof(BeamManagementResource);
        // Selects this module's object mapping for entity/DTO mapping.
        ObjectMapperContext = typeof(BeamManagementApplicationModule);
    }

    /// <summary>
    /// Each WhereIf adds its condition only when that filter is set. The ids and state match
    /// exactly, while Code and BeamType match as substrings. For example, a set ProjectId plus Code
    /// "B1" returns only that project's beams whose code contains "B1".
    /// </summary>
    protected override async Task<IQueryable<BeamInfo>> CreateFilteredQueryAsync(
        BeamInfoGetListInput input)
    {
        var query = await base.CreateFilteredQueryAsync(input);
        query = query.WhereIf(
                    input.ProjectId.HasValue,
                    x => x.ProjectId == input.ProjectId
                ).WhereIf(
                    input.UnitProjectId.HasValue,
                    x => x.UnitProjectId == input.UnitProjectId
                ).WhereIf(
                    input.PartProjectId.HasValue,
                    x => x.PartProjectId == input.PartProjectId
                ).WhereIf(
                    !input.Code.IsNullOrWhiteSpace(),
                    x => x.Code.Contains(input.Code)
                ).WhereIf(
                    !input.BeamType.IsNullOrWhiteSpace(),
                    x => x.BeamType.Contains(input.BeamType)
                ).WhereIf(
                    input.CurrentState != null,
                    x => x.CurrentState == input.CurrentState
                );
        return query;
    }

    protected override async Task<BeamInfoDto> MapToGetOutputDtoAsync(BeamInfo entity)
    {
        var dto = await base.MapToGetOutputDtoAsync(entity);

        // Each mapped entity costs three separate lookups. When a referenced row is not found,
        // that name keeps whatever value the base mapping gave it.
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

    /// <summary>
    /// The setting holds entries split by '|', each as Title,Field[,DataType]. For example,
    /// "Length,len,number|Note,note" yields (Length, len, number) and (Note, note, text).
    /// </summary>
    public virtual async Task<ListResultDto<BeamInfoExtraPropertieItemDto>> GetExtraPropertieListAsync()
    {
        var dtos = new List<BeamInfoExtraPropertieItemDto>();

        var extraProperties = await SettingProvider.GetOrNullAsync("Ics.BeamManagement.BeamInfoExtraProperties");

        // A null or empty setting returns an empty list rather than failing.
        if (!string.IsNullOrEmpty(extraProperties))
        {
            var extraPropertyStrings = extraProperties.Split('|');
            foreach (var item in extraPropertyStrings)
            {
                var extraPropertyItems = item.Split(',');
                // Entries with fewer than two comma parts are skipped. Any parts after the third
                // are ignored.
                if (extraPropertyItems.Length >= 2)
                {
                    dtos.Add(new BeamInfoExtraPropertieItemDto
                    {
                        Title = extraPropertyItems[0],
                        Field = extraPropertyItems[1],
                        DataType = extraPropertyItems.Length > 2 ? extraPropertyItems[2] : "text"
                    });
                }
            }
        }

        return new ListResultDto<BeamInfoExtraPropertieItemDto>(dtos);
    }
}
