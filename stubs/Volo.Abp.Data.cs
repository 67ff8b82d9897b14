// Stand-in for ABP's extra-property types (Volo.Abp.Data and Volo.Abp.ObjectExtending, not served
// here): a dictionary of extra values and the SetProperty chain that the import calls.
using System.Collections.Generic;

namespace Volo.Abp.Data
{
    public class ExtraPropertyDictionary : Dictionary<string, object>
    {
    }

    public interface IHasExtraProperties
    {
        ExtraPropertyDictionary ExtraProperties { get; }
    }

    public static class HasExtraPropertiesExtensions
    {
        public static TSource SetProperty<TSource>(this TSource source, string name, object value)
            where TSource : IHasExtraProperties
        {
            source.ExtraProperties[name] = value;
            return source;
        }
    }
}

namespace Volo.Abp.ObjectExtending
{
    using Volo.Abp.Data;

    public class ExtensibleObject : IHasExtraProperties
    {
        public ExtraPropertyDictionary ExtraProperties { get; set; } = new();
    }
}
