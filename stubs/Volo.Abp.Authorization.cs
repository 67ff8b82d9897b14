// Plain stand-in for sign-in and permissions (ABP's Volo.Abp.Authorization, not served here): there
// is no user; a policy is granted when its name is listed under "Permissions:Granted" in the
// configuration, and refused otherwise.
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Authorization
{
    public class AbpAuthorizationException : Exception
    {
        public AbpAuthorizationException(string policyName) : base("Authorization failed for the policy " + policyName)
        {
        }
    }
}

namespace Volo.Abp.Authorization.Permissions
{
    public interface IPermissionChecker
    {
        Task<bool> IsGrantedAsync(string name);
    }

    public class ConfigurationPermissionChecker(IConfiguration configuration) : IPermissionChecker, ITransientDependency
    {
        public Task<bool> IsGrantedAsync(string name)
        {
            return Task.FromResult(configuration.GetSection("Permissions:Granted").GetChildren().Any(c => c.Value == name));
        }
    }
}
