// Stand-in for the maker's framework (configuration): a small working replacement that keeps the
// process's configuration in memory.
using System;
using System.Collections.Concurrent;

namespace IXVEVO.Imaging.Wjp.Sdk.Core.Framework
{
    /// <summary>
    /// The process's configuration: named string items.
    /// </summary>
    public class ConfigurationHelper
    {
        private static readonly ConfigurationHelper instance = new ConfigurationHelper();

        private ConcurrentDictionary<string, string> items = new ConcurrentDictionary<string, string>();

        private ConfigurationHelper()
        {
        }

        /// <summary>
        /// The one configuration of the process.
        /// </summary>
        public static ConfigurationHelper Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// Gets a configuration item.
        /// </summary>
        /// <param name="name">the item's name</param>
        /// <returns>a copy of the item, or null when it is not set</returns>
        public ConfigurationItemString GetConfigurationItem(string name)
        {
            string value;
            if (!this.items.TryGetValue(name, out value))
                return null;

            return new ConfigurationItemString(name, value);
        }

        /// <summary>
        /// Stores a configuration item, replacing the one of the same name.
        /// </summary>
        /// <param name="item">the item to store</param>
        public void SetConfigurationItem(ConfigurationItemString item)
        {
            this.items[item.Name] = item.StringValue;
        }
    }

    /// <summary>
    /// A configuration item holding a string.
    /// </summary>
    public class ConfigurationItemString
    {
        public ConfigurationItemString(string name, string value)
        {
            this.Name = name;
            this.StringValue = value;
        }

        /// <summary>
        /// The item's name.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// The item's value.
        /// </summary>
        public string StringValue { get; set; }
    }

    /// <summary>
    /// Thrown when a configuration item is missing or holds a value that cannot be used.
    /// </summary>
    public class ConfigurationException : Exception
    {
        public ConfigurationException(string message)
            : base(message)
        {
        }
    }
}
