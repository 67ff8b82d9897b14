/*
 * Builds and runs the web host: the DbContext on SQLite from the Default connection string, the
 * ABP modules, the schema, a middleware turning two exceptions into status codes, and the routes.
 * MapCrud gives both CRUD services the same routes under their own prefix, so only the service
 * resolved per request differs.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Authorization;
using Volo.Abp.Domain.Entities;
using Zalvotia.Ics.BeamManagement;
using Zalvotia.Ics.BeamManagement.EntityFrameworkCore;
using Zalvotia.Ics.BeamManagement.Infos;
using Zalvotia.Ics.BeamManagement.Infos.Dtos;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddDbContext<BeamManagementDbContext>((provider, options) =>
    options.UseSqlite(provider.GetRequiredService<IConfiguration>().GetConnectionString("Default")));
// Services can only be added before Build, and InitializeAsync needs the built provider, so these
// calls stay on either side of it.
var application = await builder.Services.AddApplicationAsync<BeamManagementApplicationModule>();

var app = builder.Build();
await application.InitializeAsync(app.Services);
using (var scope = app.Services.CreateScope())
{
    // EnsureCreated makes the tables from the model only when the database is missing; an existing
    // file keeps its schema.
    scope.ServiceProvider.GetRequiredService<BeamManagementDbContext>().Database.EnsureCreated();
}

// Registered ahead of the endpoints so it wraps them. The two caught exceptions give a status code
// with an empty body, and anything else propagates.
app.Use(async (context, next) =>
{
    try
    {
        await next();
    }
    catch (EntityNotFoundException)
    {
        context.Response.StatusCode = StatusCodes.Status404NotFound;
    }
    catch (AbpAuthorizationException)
    {
        context.Response.StatusCode = StatusCodes.Status403Forbidden;
    }
});

// ABP's conventional routes for the application services.
MapCrud<IBeamInfoAppService>("beam-info", service => service.GetExtraPropertieListAsync());
MapCrud<ISuperBeamInfoAppService>("super-beam-info", service => service.GetExtraPropertieListAsync());
// The request body is the raw workbook, buffered whole. isXlsx and partProjectId are bound from
// the query string, and the returned string becomes a text response.
app.MapPost("/api/app/beam-info-excel/import", async (bool isXlsx, Guid partProjectId, HttpRequest request, IBeamInfoExcelAppService service) =>
{
    using var buffer = new MemoryStream();
    await request.Body.CopyToAsync(buffer);
    return await service.ImportAsync(buffer.ToArray(), isXlsx, partProjectId);
});

app.Run();

void MapCrud<TService>(string name, Func<TService, Task<ListResultDto<BeamInfoExtraPropertieItemDto>>> getExtraPropertieList)
    where TService : ICrudAppService<BeamInfoDto, Guid, BeamInfoGetListInput, CreateBeamInfoDto, UpdateBeamInfoDto>
{
    // The services are taken from the request, as ASP.NET's route analyzer fails on handler
    // parameters of a generic type.
    TService Service(HttpRequest request) => request.HttpContext.RequestServices.GetRequiredService<TService>();
    var group = app.MapGroup("/api/app/" + name);
    group.MapGet("", ([AsParameters] BeamInfoGetListInput input, HttpRequest request) => Service(request).GetListAsync(input));
    group.MapGet("extra-propertie-list", (HttpRequest request) => getExtraPropertieList(Service(request)));
    group.MapGet("{id:guid}", (Guid id, HttpRequest request) => Service(request).GetAsync(id));
    group.MapPost("", (CreateBeamInfoDto input, HttpRequest request) => Service(request).CreateAsync(input));
    group.MapPut("{id:guid}", (Guid id, UpdateBeamInfoDto input, HttpRequest request) => Service(request).UpdateAsync(id, input));
    group.MapDelete("{id:guid}", (Guid id, HttpRequest request) => Service(request).DeleteAsync(id));
}
