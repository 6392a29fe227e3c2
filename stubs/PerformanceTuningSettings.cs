// Stand-in for the maker's framework (performance tuning settings): a small working replacement
// that reads its integers from the configuration.
using IXVEVO.Imaging.Wjp.Sdk.Core.Framework;

namespace IXVEVO.Imaging.Wjp.Core.Framework.Utility
{
    /// <summary>
    /// Performance tuning values of the components, read from the configuration.
    /// </summary>
    public class PerformanceTuningSettings
    {
        /// <summary>
        /// Reads the integer configuration item "component.name".
        /// </summary>
        /// <param name="component">the component's name</param>
        /// <param name="name">the item's name within the component</param>
        /// <param name="defaultValue">the value when the item is not set or not an integer</param>
        /// <returns>the configured value, else the default</returns>
        public int GetIntConfigItem(string component, string name, int defaultValue)
        {
            ConfigurationItemString item = ConfigurationHelper.Instance.GetConfigurationItem(component + "." + name);
            int value;
            if (item != null && int.TryParse(item.StringValue, out value))
                return value;

            return defaultValue;
        }
    }
}
