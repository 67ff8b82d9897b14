/*
 * Imports beam records from the first sheet of an Excel workbook into the beam store of one part
 * project. ImportAsync loads the part project and its stored beams, opens the buffer with NPOI,
 * and hands the sheet to GetSheetRecord, which turns each data row into a CreateBeamInfoDto
 * through GetCellString and GetCellDateTime. Each DTO then becomes a new entity or is mapped onto
 * a beam with the same Code. New entities are inserted and matched stored ones are updated in two
 * batches, and only after the whole sheet has been read, so an exception while reading rows writes
 * nothing.
 */
using Zalvotia.Ics.BeamManagement.Enums;
using Zalvotia.Ics.BeamManagement.Infos.Dtos;
using Zalvotia.Ics.ProjectManagement.Projects;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using System.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Volo.Abp.Data;

namespace Zalvotia.Ics.BeamManagement.Infos
{
    public class BeamInfoExcelAppService : BeamManagementAppService, IBeamInfoExcelAppService
    {
        private readonly IBeamInfoRepository _repository;
        private readonly IPartProjectRepository _partProjectRepository;

        public BeamInfoExcelAppService(
            IBeamInfoRepository repository,
            IPartProjectRepository partProjectRepository)
        {
            _repository = repository;
            _partProjectRepository = partProjectRepository;
        }

        /// <summary>
        /// 导入构件信息
        /// </summary>
        public virtual async Task<string> ImportAsync(byte[] excelBuffer, bool isXlsx, Guid partProjectId)
        {
            // The part project supplies the project, unit project and part project ids that are
            // stamped on every imported row.
            var partProject = await _partProjectRepository.GetAsync(partProjectId);
            // All beams of the part project are loaded once, so matching by Code in the loop runs
            // in memory with no query per row.
            var allBeams = await _repository.GetListAsync(_ => _.PartProjectId == partProjectId);
            // Holds entities created by this import, which are inserted; beamEntityUpdates holds
            // matched beams that were already stored, which are updated.
            List<BeamInfo> beamEntities = new();
            List<BeamInfo> beamEntityUpdates = new();
            using (MemoryStream memStream = new(excelBuffer))
            {
                ISheet sheet;
                // isXlsx must match the buffer's real format: false reads it as a legacy .xls
                // workbook and true as .xlsx. Only the first sheet is read.
                if (!isXlsx)
                {
                    HSSFWorkbook book = new(memStream);
                    sheet = book.GetSheetAt(0);
                }
                else
                {
                    XSSFWorkbook workbook = new(memStream);
                    sheet = workbook.GetSheetAt(0);
                }

                foreach (var beamInfo in GetSheetRecord(sheet, partProject.ProjectId, partProject.UnitProjectId, partProject.Id))
                {
                    // Matching is by Code, and only among beams already stored for this part
                    // project or added earlier in the same loop, so a code repeated in the sheet
                    // updates that beam.
                    var beamEntity = allBeams.Concat(beamEntities).FirstOrDefault(_ => _.Code == beamInfo.Code);
                    if (beamEntity == null)
                    {
                        beamEntity = ObjectMapper.Map<CreateBeamInfoDto, BeamInfo>(beamInfo);
                        beamEntities.Add(beamEntity);
                    }
                    else
                    {
                         // Maps onto the found entity, so its Id and any fields the update
                         // mapping leaves alone are kept.
                         beamEntity = ObjectMapper.Map<UpdateBeamInfoDto, BeamInfo>(beamInfo, beamEntity);
                         // An entity created earlier in this import is already queued for insert
                         // with the values just mapped, so it stays out of the update batch.
                         if (!beamEntities.Contains(beamEntity))
                         {
                             beamEntityUpdates.Add(beamEntity);
                         }
                    }
                }
            }
            // Empty batches are skipped, so a sheet with no usable rows makes no repository call.
            if (beamEntities.Count > 0)
            {
                await _repository.InsertManyAsync(beamEntities);
            }
            if (beamEntityUpdates.Count > 0)
            {
                await _repository.UpdateManyAsync(beamEntityUpdates);
            }
            // The result is an empty string whatever the sheet held.
            return "";
        }

        /// <summary>
        /// 获取数据列表
        /// </summary>
        protected virtual List<CreateBeamInfoDto> GetSheetRecord(ISheet sheet, Guid projectId, Guid unitProjectId, Guid partProjectId)
        {
            List<CreateBeamInfoDto> beamInfos = new();

            // The enumerator yields only the rows that exist in the sheet, in sheet order.
            System.Collections.IEnumerator rows = sheet.GetRowEnumerator();
            while (rows.MoveNext())
            {
                IRow row = (IRow)rows.Current;

                //跳过首例为空的行（表头和汇总行）
                if (row.GetCell(0) == null || row.GetCell(0).CellType == CellType.Blank)
                {
                    continue;
                }

                string firstVal = GetCellString(row, 0);
                // A first cell whose text contains either of these characters marks a heading row.
                // A row numbered 1 in column 0 reads as "1" and is kept.
                if (string.IsNullOrEmpty(firstVal) || firstVal.Contains("序") || firstVal.Contains("号"))
                {
                    continue;
                }

                // Column 2 holds the beam code, which is required and is the key for matching.
                // Rows without it are dropped silently.
                string code = GetCellString(row, 2);
                if (string.IsNullOrEmpty(code))
                {
                    continue;
                }
                // Text in column 1 that is not a date makes this call throw, which aborts the
                // whole import before anything is stored.
                DateTime? planTime = GetCellDateTime(row, 1);
                string type = GetCellString(row, 3);
                string sjlc = GetCellString(row, 4);
                string yzlc = GetCellString(row, 5);
                string kj = GetCellString(row, 6);
                string dblk = GetCellString(row, 7);
                string yyl = GetCellString(row, 8);
                string cbwlgj = GetCellString(row, 9);
                string ssf = GetCellString(row, 10);
                string xx = GetCellString(row, 11);
                string bzx = GetCellString(row, 12);
                string zzgbfx = GetCellString(row, 13);
                // CurrentState is NotInStock when the row has no plan time and Void when it has
                // one. Columns 4 to 13 are stored as extra properties under the keys below, and
                // empty cells are stored as empty strings.
                CreateBeamInfoDto beamInfo = new CreateBeamInfoDto()
                {
                    ProjectId = projectId,
                    UnitProjectId = unitProjectId,
                    PartProjectId = partProjectId,
                    Code = code,
                    BeamType = type,
                    PlanTime = planTime,
                    CurrentState = !planTime.HasValue ? BeamInfoCurrentState.NotInStock : BeamInfoCurrentState.Void
                }.SetProperty("SJLC", sjlc)
                .SetProperty("YZLC", yzlc)
                .SetProperty("KJ", kj)
                .SetProperty("DBLK", dblk)
                .SetProperty("YYL", yyl)
                .SetProperty("CBWLGJ", cbwlgj)
                .SetProperty("SSF", ssf)
                .SetProperty("XX", xx)
                .SetProperty("BZX", bzx)
                .SetProperty("ZZGBFX", zzgbfx);
                beamInfos.Add(beamInfo);
            }

            return beamInfos;
        }

        /// <summary>
        /// 获取单元格值
        /// </summary>
        protected virtual string GetCellString(IRow row, int cellnum)
        {
            // A missing cell and a blank cell both give "", so callers can treat either as absent
            // with a single IsNullOrEmpty check.
            ICell cell = row.GetCell(cellnum);
            if (cell == null || cell.CellType == CellType.Blank)
            {
                return "";
            }

            // Numeric cells use double.ToString with the current culture, so 12.5 may come out as
            // "12,5". Formula cells give their cached result; boolean cells return the cell type
            // name, "Boolean", not their value.
            switch (cell.CellType == CellType.Formula ? cell.CachedFormulaResultType : cell.CellType)
            {
                case CellType.Blank:
                    return "";
                case CellType.Numeric:
                    return cell.NumericCellValue.ToString();
                case CellType.String:
                    return cell.StringCellValue;
                default:
                    return cell.CellType.ToString();
            }
        }

        #region 获取单元格类型-NUMERIC

        protected virtual double GetCellNumeric(IRow row, int cellnum)
        {
            ICell cell = row.GetCell(cellnum);
            if (cell != null)
            {
                return cell.CellType switch
                {
                    CellType.Formula => cell.NumericCellValue,
                    CellType.Numeric => cell.NumericCellValue,
                    CellType.String => Convert.ToDouble(cell.StringCellValue),
                    _ => 0
                };
            }
            return 0;
        }
        protected virtual DateTime? GetCellDateTime(IRow row, int cellnum)
        {
            ICell cell = row.GetCell(cellnum);
            if (cell != null)
            {
                // Text dates are parsed with the current culture, so the same text can parse
                // differently on another server. Numeric cells are read as spreadsheet date
                // serials, as are formula cells by their cached result.
                var cellType = cell.CellType == CellType.Formula ? cell.CachedFormulaResultType : cell.CellType;
                // Boolean, error and blank cells give null. A missing cell also gives null,
                // because default for DateTime? is null. A null plan time makes the row
                // NotInStock.
                return cellType ==
                CellType.String ?
                    Convert.ToDateTime(cell.StringCellValue)
                    : cellType == CellType.Numeric ?
                    cell.DateCellValue
                    : null;
            }
            return default;
        }
        #endregion
        protected virtual double FormatDouble2(double value)
        {
            // Truncates to two decimals by scaling, rounding and scaling back. Convert.ToInt32
            // rounds half to even, so 0.125 gives 12.5, then 12, then 0.12, while 3.14159 gives
            // 3.14. Values whose scaled form exceeds the int range throw OverflowException.
            return Convert.ToInt32(value * 100) / 100.0;
        }
    }
}
