/*
 * Holds beams and the project, unit and part tables in one EF Core context, and binds a Guid-keyed
 * EfCoreRepository to each entity's repository interface. Only BeamInfo needs model setup: its
 * ExtraProperties dictionary is converted to and from JSON text.
 */
using System;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Volo.Abp.Data;
using Volo.Abp.Domain.Repositories.EntityFrameworkCore;
using Zalvotia.Ics.BeamManagement.Infos;
using Zalvotia.Ics.ProjectManagement.Projects;

namespace Zalvotia.Ics.BeamManagement.EntityFrameworkCore;

public class BeamManagementDbContext : DbContext
{
    public DbSet<BeamInfo> BeamInfos { get; set; }
    public DbSet<ProjectInfo> ProjectInfos { get; set; }
    public DbSet<UnitProject> UnitProjects { get; set; }
    public DbSet<PartProject> PartProjects { get; set; }

    public BeamManagementDbContext(DbContextOptions<BeamManagementDbContext> options) : base(options)
    {
    }

    /// <summary>
    /// The snapshot expression copies by a JSON round trip, so the tracked original does not share
    /// the dictionary that callers go on editing. Equality and hash are both taken on the
    /// serialized text.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Extra properties are kept as one JSON text column; the comparer works on that text, so a
        // dictionary changed in place is saved too.
        modelBuilder.Entity<BeamInfo>().Property(x => x.ExtraProperties).HasConversion(
            x => ToJson(x),
            x => FromJson(x),
            new ValueComparer<ExtraPropertyDictionary>((a, b) => ToJson(a) == ToJson(b), x => ToJson(x).GetHashCode(), x => FromJson(ToJson(x))));
    }

    private static string ToJson(ExtraPropertyDictionary value) => JsonSerializer.Serialize(value);

    /// <summary>
    /// Values come back as JsonElement, not their first CLR type, so a string saved as "30" reads
    /// back as an element whose ToString is 30.
    /// </summary>
    private static ExtraPropertyDictionary FromJson(string json) => JsonSerializer.Deserialize<ExtraPropertyDictionary>(json);
}

public class BeamInfoRepository(BeamManagementDbContext dbContext)
    : EfCoreRepository<BeamManagementDbContext, BeamInfo, Guid>(dbContext), IBeamInfoRepository;

public class ProjectInfoRepository(BeamManagementDbContext dbContext)
    : EfCoreRepository<BeamManagementDbContext, ProjectInfo, Guid>(dbContext), IProjectInfoRepository;

public class UnitProjectRepository(BeamManagementDbContext dbContext)
    : EfCoreRepository<BeamManagementDbContext, UnitProject, Guid>(dbContext), IUnitProjectRepository;

public class PartProjectRepository(BeamManagementDbContext dbContext)
    : EfCoreRepository<BeamManagementDbContext, PartProject, Guid>(dbContext), IPartProjectRepository;
