using System;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;

// These types belong to the project-management module of the larger program; only the members
// that this module reads are written here.
namespace Zalvotia.Ics.ProjectManagement.Projects;

public class ProjectInfo : Entity<Guid>
{
    public string Name { get; set; }
}

public class UnitProject : Entity<Guid>
{
    public string Name { get; set; }
}

public class PartProject : Entity<Guid>
{
    public string Name { get; set; }
    public Guid ProjectId { get; set; }
    public Guid UnitProjectId { get; set; }
}

public interface IProjectInfoRepository : IRepository<ProjectInfo, Guid>
{
}

public interface IUnitProjectRepository : IRepository<UnitProject, Guid>
{
}

public interface IPartProjectRepository : IRepository<PartProject, Guid>
{
}
