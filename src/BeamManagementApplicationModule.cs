/*
 * Declares the module class, which depends on AbpDddApplicationModule; an abstract base for this
 * module's application services that sets their LocalizationResource and ObjectMapperContext to
 * this module's types; and the empty BeamManagementResource type.
 */
using Volo.Abp.Application.Services;
using Volo.Abp.Modularity;
using Zalvotia.Ics.BeamManagement.Localization;

namespace Zalvotia.Ics.BeamManagement
{
    [DependsOn(typeof(AbpDddApplicationModule))]
    public class BeamManagementApplicationModule : AbpModule
    {
    }

    public abstract class BeamManagementAppService : ApplicationService
    {
        protected BeamManagementAppService()
        {
            LocalizationResource = typeof(BeamManagementResource);
            ObjectMapperContext = typeof(BeamManagementApplicationModule);
        }
    }
}

namespace Zalvotia.Ics.BeamManagement.Localization
{
    public class BeamManagementResource
    {
    }
}
