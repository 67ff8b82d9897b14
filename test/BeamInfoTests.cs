/*
 * End-to-end tests that host the whole program through WebApplicationFactory and call its HTTP
 * routes. Start must run first in each test: it layers extra configuration over the host, creates
 * the client, and seeds one project, unit and part whose ids the helpers reuse. The tests cover
 * listing, the CRUD round trip, policy refusal, the extra-property setting and both import
 * formats.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Volo.Abp.Application.Dtos;
using Xunit;
using Zalvotia.Ics.BeamManagement.EntityFrameworkCore;
using Zalvotia.Ics.BeamManagement.Enums;
using Zalvotia.Ics.BeamManagement.Infos.Dtos;
using Zalvotia.Ics.ProjectManagement.Projects;

namespace Zalvotia.Ics.BeamManagement.Tests;

/// <summary>Each test starts the program itself on its own SQLite file.</summary>
public class BeamInfoTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own file, which Dispose deletes.
    /// </summary>
    private readonly string _database = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
    private WebApplicationFactory<Program> _factory;
    private HttpClient _client;
    private PartProject _part;

    /// <summary>
    /// Settings come as alternating keys and values, so the count must be even; they override
    /// configuration before the host starts.
    /// </summary>
    private void Start(params string[] settings)
    {
        _factory = new WebApplicationFactory<Program>().WithWebHostBuilder(builder =>
        {
            builder.UseSetting("ConnectionStrings:Default", "Data Source=" + _database);
            for (var i = 0; i < settings.Length; i += 2)
            {
                builder.UseSetting(settings[i], settings[i + 1]);
            }
        });
        _client = _factory.CreateClient();
        // The seed uses the program's own context, which is available once CreateClient has
        // started the host and created the schema.
        using var scope = _factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<BeamManagementDbContext>();
        var project = new ProjectInfo { Name = "Tower" };
        var unit = new UnitProject { Name = "Unit" };
        db.AddRange(project, unit);
        db.SaveChanges();
        _part = new PartProject { Name = "Part", ProjectId = project.Id, UnitProjectId = unit.Id };
        db.Add(_part);
        db.SaveChanges();
    }

    public void Dispose()
    {
        _factory?.Dispose();
        File.Delete(_database);
    }

    private async Task<BeamInfoDto> CreateAsync(string service, string code, string beamType = "box")
    {
        var response = await _client.PostAsJsonAsync("/api/app/" + service, new CreateBeamInfoDto
        {
            ProjectId = _part.ProjectId, UnitProjectId = _part.UnitProjectId, PartProjectId = _part.Id, Code = code, BeamType = beamType
        });
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<BeamInfoDto>();
    }

    private Task<PagedResultDto<BeamInfoDto>> ListAsync(string query)
    {
        return _client.GetFromJsonAsync<PagedResultDto<BeamInfoDto>>("/api/app/beam-info?" + query);
    }

    [Fact]
    public async Task ListFiltersSortsPagesAndNamesTheOwners()
    {
        Start();
        await CreateAsync("beam-info", "KL-1", "T-beam");
        await CreateAsync("beam-info", "KL-2");
        await CreateAsync("beam-info", "ZL-3");

        // code=L matches all three codes, so TotalCount is 3 before paging. Sorting by code desc
        // orders ZL-3, KL-2, KL-1, and skipping one then taking one leaves KL-2.
        var page = await ListAsync($"projectId={_part.ProjectId}&code=L&sorting=code desc&skipCount=1&maxResultCount=1");
        Assert.Equal(3, page.TotalCount);
        var beam = Assert.Single(page.Items);
        Assert.Equal(("KL-2", "Tower", "Unit", "Part"), (beam.Code, beam.ProjectName, beam.UnitProjectName, beam.PartProjectName));
        // KL matches KL-1 and KL-2, and beamType=bo then keeps only KL-2's box.
        Assert.Equal(1, (await ListAsync($"partProjectId={_part.Id}&code=KL&beamType=bo")).TotalCount);
        Assert.Equal(0, (await ListAsync($"unitProjectId={Guid.NewGuid()}")).TotalCount);
        // No beam was given a state, so all are NotInStock and a Void filter finds none.
        Assert.Equal(0, (await ListAsync("currentState=Void")).TotalCount);
    }

    [Fact]
    public async Task CreateUpdateGetAndDeleteKeepTheOwnersAndEndInNotFound()
    {
        Start();
        var created = await CreateAsync("beam-info", "KL-1");
        var update = new UpdateBeamInfoDto { Code = "KL-1", BeamType = "T-beam", CurrentState = BeamInfoCurrentState.Void };
        // The value travels as JSON and is read back as a JsonElement, hence ToString in the
        // assertion.
        update.ExtraProperties["KJ"] = "30";

        (await _client.PutAsJsonAsync("/api/app/beam-info/" + created.Id, update)).EnsureSuccessStatusCode();
        var beam = await _client.GetFromJsonAsync<BeamInfoDto>("/api/app/beam-info/" + created.Id);
        Assert.Equal(("T-beam", BeamInfoCurrentState.Void, "30", _part.Id, "Part"),
            (beam.BeamType, beam.CurrentState, beam.ExtraProperties["KJ"].ToString(), beam.PartProjectId, beam.PartProjectName));

        (await _client.DeleteAsync("/api/app/beam-info/" + created.Id)).EnsureSuccessStatusCode();
        // After the delete, both get and update hit the repository's EntityNotFoundException,
        // which the middleware turns into 404.
        Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync("/api/app/beam-info/" + created.Id)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await _client.PutAsJsonAsync("/api/app/beam-info/" + created.Id, update)).StatusCode);
    }

    [Fact]
    public async Task SuperServiceWorksWhereTheBeamInfoPolicyIsRefused()
    {
        // The key under Granted is only an index; its value grants the one permission named none,
        // so any policy with another name is refused.
        Start("Permissions:Granted:3", "none");
        var beam = await CreateAsync("super-beam-info", "KL-1");
        var page = await _client.GetFromJsonAsync<PagedResultDto<BeamInfoDto>>("/api/app/super-beam-info?code=KL");
        Assert.Equal("Tower", Assert.Single(page.Items).ProjectName);

        // The plain route's delete is expected to be refused with 403 and to leave the beam, which
        // its list route still returns.
        Assert.Equal(HttpStatusCode.Forbidden, (await _client.DeleteAsync("/api/app/beam-info/" + beam.Id)).StatusCode);
        Assert.Equal(1, (await ListAsync("")).TotalCount);
        (await _client.DeleteAsync("/api/app/super-beam-info/" + beam.Id)).EnsureSuccessStatusCode();
        Assert.Equal(0, (await ListAsync("")).TotalCount);
    }

    [Fact]
    public async Task ExtraPropertyListSkipsShortEntriesAndDefaultsToText()
    {
        // Entries are split on | and fields on commas. The test expects a fourth field to be
        // ignored, the one-field and empty entries to be skipped, and a missing data type to be
        // read as text.
        Start("Settings:Ics.BeamManagement.BeamInfoExtraProperties", "Length,Len,number,x|Lone||Note,Note");
        foreach (var service in new[] { "beam-info", "super-beam-info" })
        {
            var list = await _client.GetFromJsonAsync<ListResultDto<BeamInfoExtraPropertieItemDto>>($"/api/app/{service}/extra-propertie-list");
            Assert.Equal(new[] { "Length Len number", "Note Note text" }, list.Items.Select(x => $"{x.Title} {x.Field} {x.DataType}"));
        }
    }

    /// <summary>A header row, a beam with a planned date and a formula code, one with no date or trailing
    /// cells, a row with no code and a beam with a formula date.</summary>
    private static ByteArrayContent Sheet(IWorkbook book, string beamType)
    {
        var sheet = book.CreateSheet();
        string[][] rows = { new[] { "序号" }, new[] { "1", "2026-12-20", "=\"KL-\"&A2" }, new[] { "2", null, "KL-2" }, new[] { "3", null, null },
            new[] { "4", "=DATE(2026,12,21)", "KL-4" } };
        for (var r = 0; r < rows.Length; r++)
        {
            var row = sheet.CreateRow(r);
            // The KL-2 row stops after four cells and the others run to fourteen. Cells past the
            // given values hold beamType in column 3 and x plus the column number elsewhere, so
            // column 6 holds x6.
            for (var c = 0; c < (r == 2 ? 4 : 14); c++)
            {
                var value = c < rows[r].Length ? rows[r][c] : c == 3 ? beamType : "x" + c;
                if (value?.StartsWith('=') == true) row.CreateCell(c).SetCellFormula(value[1..]); else row.CreateCell(c).SetCellValue(value);
            }
        }
        // Evaluating stores each formula's result in its cell, so the saved file carries KL-1 and
        // the date alongside the formulas.
        book.GetCreationHelper().CreateFormulaEvaluator().EvaluateAll();
        using var stream = new MemoryStream();
        book.Write(stream);
        return new ByteArrayContent(stream.ToArray());
    }

    private async Task ImportAsync(bool isXlsx, string beamType)
    {
        var book = isXlsx ? (IWorkbook)new XSSFWorkbook() : new HSSFWorkbook();
        var response = await _client.PostAsync($"/api/app/beam-info-excel/import?isXlsx={isXlsx}&partProjectId={_part.Id}", Sheet(book, beamType));
        response.EnsureSuccessStatusCode();
    }

    [Fact]
    public async Task XlsxImportInsertsThenUpdatesByCode()
    {
        Start();
        await ImportAsync(true, "box");
        var first = await ListAsync($"partProjectId={_part.Id}&sorting=code");
        // The code-less row is expected to be skipped. The long rows come in Void with KJ equal to
        // the x6 cell, and the short KL-2 row comes in NotInStock with no date or KJ.
        Assert.Equal(new[] { "KL-1 2026-12-20 Void x6 Tower", "KL-2  NotInStock  Tower", "KL-4 2026-12-21 Void x6 Tower" },
            first.Items.Select(x => $"{x.Code} {x.PlanTime:yyyy-MM-dd} {x.CurrentState} {x.ExtraProperties["KJ"]} {x.ProjectName}"));

        await ImportAsync(true, "T-beam");
        var second = await ListAsync($"partProjectId={_part.Id}&sorting=code");
        // Equal ids in the same order show that the second import updated each beam found by code
        // instead of inserting.
        Assert.Equal(first.Items.Select(x => x.Id), second.Items.Select(x => x.Id));
        Assert.All(second.Items, x => Assert.Equal("T-beam", x.BeamType));

        // An unknown part is expected to give 404 even with an empty body.
        var unknownPart = await _client.PostAsync($"/api/app/beam-info-excel/import?isXlsx=true&partProjectId={Guid.NewGuid()}", new ByteArrayContent(new byte[0]));
        Assert.Equal(HttpStatusCode.NotFound, unknownPart.StatusCode);
    }

    [Fact]
    public async Task XlsImportReadsTheBinaryFormat()
    {
        Start();
        await ImportAsync(false, "box");
        // The binary .xls format is expected to yield the same three codes.
        Assert.Equal(new[] { "KL-1", "KL-2", "KL-4" }, (await ListAsync("sorting=code")).Items.Select(x => x.Code));
    }
}
