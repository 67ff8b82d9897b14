// Stand-in for ABP's Volo.Abp.Settings and Volo.Abp.ObjectMapping packages (not served here): a
// setting provider that reads the "Settings" section of the configuration, and an object mapper on
// Mapster.
using System.Threading.Tasks;
using Mapster;
using Microsoft.Extensions.Configuration;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Settings
{
    public interface ISettingProvider
    {
        Task<string> GetOrNullAsync(string name);
    }

    public class ConfigurationSettingProvider(IConfiguration configuration) : ISettingProvider, ITransientDependency
    {
        public Task<string> GetOrNullAsync(string name)
        {
            return Task.FromResult(configuration["Settings:" + name]);
        }
    }
}

namespace Volo.Abp.ObjectMapping
{
    public interface IObjectMapper
    {
        TDestination Map<TSource, TDestination>(TSource source);
        TDestination Map<TSource, TDestination>(TSource source, TDestination destination);
    }

    /// <summary>Maps by the static source type, so only the members of <typeparamref name="TSource"/> are copied.</summary>
    public class MapsterObjectMapper : IObjectMapper, ITransientDependency
    {
        public TDestination Map<TSource, TDestination>(TSource source)
        {
            return source.Adapt<TSource, TDestination>();
        }

        public TDestination Map<TSource, TDestination>(TSource source, TDestination destination)
        {
            return source.Adapt(destination);
        }
    }
}
