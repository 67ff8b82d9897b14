/*
 * Defines the beam DTOs. The output adds the three owner names to the entity's fields, the list
 * input adds optional filters to paging and sorting, and the create input extends the update input
 * with owner ids.
 */
using System;
using Volo.Abp.Application.Dtos;
using Volo.Abp.ObjectExtending;
using Zalvotia.Ics.BeamManagement.Enums;

namespace Zalvotia.Ics.BeamManagement.Infos.Dtos;

public class BeamInfoDto : ExtensibleEntityDto<Guid>
{
    public Guid ProjectId { get; set; }
    public Guid UnitProjectId { get; set; }
    public Guid PartProjectId { get; set; }
    public string Code { get; set; }
    public string BeamType { get; set; }
    public DateTime? PlanTime { get; set; }
    public BeamInfoCurrentState CurrentState { get; set; }
    /// <summary>
    /// Not stored on BeamInfo; the tests expect them filled from the owners' Name values.
    /// </summary>
    public string ProjectName { get; set; }
    public string UnitProjectName { get; set; }
    public string PartProjectName { get; set; }
}

public class BeamInfoGetListInput : PagedAndSortedResultRequestDto
{
    public Guid? ProjectId { get; set; }
    public Guid? UnitProjectId { get; set; }
    public Guid? PartProjectId { get; set; }
    /// <summary>
    /// The tests expect Code and BeamType to match as substrings: code=L finds KL-1, KL-2 and ZL-3,
    /// and beamType=bo finds box.
    /// </summary>
    public string Code { get; set; }
    public string BeamType { get; set; }
    public BeamInfoCurrentState? CurrentState { get; set; }
}

/// <summary>
/// The owner ids are only in <see cref="CreateBeamInfoDto"/>, so an update leaves them alone.
/// </summary>
public class UpdateBeamInfoDto : ExtensibleObject
{
    public string Code { get; set; }
    public string BeamType { get; set; }
    public DateTime? PlanTime { get; set; }
    public BeamInfoCurrentState CurrentState { get; set; }
}

public class CreateBeamInfoDto : UpdateBeamInfoDto
{
    public Guid ProjectId { get; set; }
    public Guid UnitProjectId { get; set; }
    public Guid PartProjectId { get; set; }
}

public class BeamInfoExtraPropertieItemDto
{
    public string Title { get; set; }
    public string Field { get; set; }
    public string DataType { get; set; }
}
