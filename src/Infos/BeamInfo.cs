/*
 * Declares the beam aggregate, which names its project, unit and part by Guid and inherits an
 * extra-property dictionary. Alongside it are its repository, two CRUD service contracts over the
 * same DTOs that each add an extra-property list, and an import that takes workbook bytes, an
 * .xlsx-or-.xls flag and the target part.
 */
using System;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Zalvotia.Ics.BeamManagement.Enums;
using Zalvotia.Ics.BeamManagement.Infos.Dtos;

namespace Zalvotia.Ics.BeamManagement.Infos
{
    public class BeamInfo : AggregateRoot<Guid>
    {
        public Guid ProjectId { get; set; }
        public Guid UnitProjectId { get; set; }
        public Guid PartProjectId { get; set; }
        public string Code { get; set; }
        public string BeamType { get; set; }
        public DateTime? PlanTime { get; set; }
        public BeamInfoCurrentState CurrentState { get; set; }
    }

    public interface IBeamInfoRepository : IRepository<BeamInfo, Guid>
    {
    }

    public interface IBeamInfoAppService
        : ICrudAppService<BeamInfoDto, Guid, BeamInfoGetListInput, CreateBeamInfoDto, UpdateBeamInfoDto>
    {
        Task<ListResultDto<BeamInfoExtraPropertieItemDto>> GetExtraPropertieListAsync();
    }

    public interface ISuperBeamInfoAppService
        : ICrudAppService<BeamInfoDto, Guid, BeamInfoGetListInput, CreateBeamInfoDto, UpdateBeamInfoDto>
    {
        Task<ListResultDto<BeamInfoExtraPropertieItemDto>> GetExtraPropertieListAsync();
    }

    public interface IBeamInfoExcelAppService
    {
        Task<string> ImportAsync(byte[] excelBuffer, bool isXlsx, Guid partProjectId);
    }
}

namespace Zalvotia.Ics.BeamManagement.Enums
{
    public enum BeamInfoCurrentState
    {
        /// <summary>
        /// NotInStock is 0, so a beam created without a state gets it.
        /// </summary>
        NotInStock,
        Void
    }
}
