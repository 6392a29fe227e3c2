namespace IXVEVO.Imaging.Wjp.Discovery.Manager
{
    using System;

    using IXVEVO.Imaging.Wjp.Discovery.Client;
    using IXVEVO.Imaging.Wjp.Sdk.Core.Framework;

    /// <summary>
    /// Provides helper functions related to retreiving and setting configurable protocol settings.
    /// </summary>
    public class ProtocolHelper
    {
        /// <summary>
        /// Flag to determine the default value for SNMPv3 being enabled.
        /// </summary>
        private const bool DEFAULT_SNMPV3_ENABLED = true;

        /// <summary>
        /// Flag to determine the default value for Large Subnet Discovery being enabled.
        /// </summary>
        private const bool DEFAULT_LARGE_SUBNET_DISCOVERY = false;

        /// <summary>
        /// Holds the value for whether SNMPv3 is enabled
        /// </summary>
        private bool snmpv3Enabled = false;

        /// <summary>
        /// Holds the value for whether Large Subnet Discovery is enabled
        /// </summary>
        private bool largeSubnetDiscovery = false;

        /// <summary>
        /// Initializes an instance of the <see cref="ProtocolHelper"/> class.
        /// </summary>
        public ProtocolHelper()
        {
            try
            {
                this.snmpv3Enabled = this.GetConfig(Protocol.SnmpV3);
            }
            catch (ConfigurationException)
            {
                // A missing or unparsable setting falls back to the default and is written back,
                // so later GetConfig calls find a stored value instead of throwing again.
                this.snmpv3Enabled = DEFAULT_SNMPV3_ENABLED;
                SetProtocol(Protocol.SnmpV3, this.snmpv3Enabled);
            }

            // Each protocol is handled in its own try block, so a bad SnmpV3 setting does not stop
            // LargeSubnetDiscovery from being loaded.
            try
            {
                this.largeSubnetDiscovery = this.GetConfig(Protocol.LargeSubnetDiscovery);
            }
            catch (ConfigurationException)
            {
                this.largeSubnetDiscovery = DEFAULT_LARGE_SUBNET_DISCOVERY;
                SetProtocol(Protocol.LargeSubnetDiscovery, this.largeSubnetDiscovery);
            }
        }

        /// <summary>
        /// Retrieves whether a protocol is enabled
        /// </summary>
        /// <param name="protocol">The <see cref="Protocol"/> to get</param>
        /// <returns>The configured value; false for a protocol that is not configurable</returns>
        public bool GetProtocol(Protocol protocol)
        {
            // Protocols other than the two handled below report false without touching the
            // configuration.
            bool enabled = false;
            switch (protocol)
            {
                case Protocol.SnmpV3:
                    // The value is re-read on every call, so changes made to the shared
                    // configuration after construction are picked up; a missing or malformed
                    // setting throws ConfigurationException to the caller here, unlike in the
                    // constructor.
                    this.snmpv3Enabled = GetConfig(Protocol.SnmpV3);
                    enabled = this.snmpv3Enabled;
                    break;
                case Protocol.LargeSubnetDiscovery:
                    this.largeSubnetDiscovery = GetConfig(Protocol.LargeSubnetDiscovery);
                    enabled = this.largeSubnetDiscovery;
                    break;
            }

            return enabled;
        }

        /// <summary>
        /// Allows setting values to the unified configuration and this class, vice versa.
        /// </summary>
        /// <param name="protocol">The protocol to be set</param>
        /// <param name="enabled">Value to indicate if it should be set enabled or not</param>
        public void SetProtocol(Protocol protocol, bool enabled)
        {
            // Protocols other than the two handled below are ignored, so nothing is stored for
            // them.
            switch (protocol)
            {
                case Protocol.SnmpV3:
                    this.snmpv3Enabled = enabled;
                    // The field is updated before the write, so if SetConfigurationItem throws,
                    // this instance keeps the new value even though the configuration may not.
                    this.SetConfig(Protocol.SnmpV3, this.snmpv3Enabled);
                    break;
                case Protocol.LargeSubnetDiscovery:
                    this.largeSubnetDiscovery = enabled;
                    this.SetConfig(Protocol.LargeSubnetDiscovery, this.largeSubnetDiscovery);
                    break;
            }
        }

        /// <summary>
        /// Sets a configurable protocol Value to the unified configuration
        /// </summary>
        /// <param name="protocol">The protocol to set</param>
        /// <param name="enabled">Value to indicate if it should be set enabled or not</param>
        private void SetConfig(Protocol protocol, bool enabled)
        {
            ConfigurationHelper configHelper = ConfigurationHelper.Instance;
            ConfigurationItemString configItem = null;
            switch (protocol)
            {
                case Protocol.SnmpV3:
                    // The key must match the one read in GetConfig, otherwise a stored value is
                    // never found and the default is written again on every construction.
                    configItem = new ConfigurationItemString("DiscoveryManagerComponent.Snmpv3Enabled", null);
                    // bool.ToString() writes "True" or "False", which Convert.ToBoolean in
                    // GetConfig reads back.
                    configItem.StringValue = enabled.ToString();
                    configHelper.SetConfigurationItem(configItem);
                    break;
                case Protocol.LargeSubnetDiscovery:
                    configItem = new ConfigurationItemString("DiscoveryManagerComponent.LargeSubnetDiscovery", null);
                    configItem.StringValue = enabled.ToString();
                    configHelper.SetConfigurationItem(configItem);
                    break;
            }
        }

        /// <summary>
        /// Retrieves a seletable protocol's configured setting
        /// </summary>
        /// <param name="protocol">The protocol to get configured setting for</param>
        /// <returns>True or False from the configuration</returns>
        private bool GetConfig(Protocol protocol)
        {
            ConfigurationHelper configHelper = ConfigurationHelper.Instance;
            bool configEnabled = false;
            ConfigurationItemString configItem = null;
            switch (protocol)
            {
                case Protocol.SnmpV3:
                    configItem = configHelper.GetConfigurationItem("DiscoveryManagerComponent.Snmpv3Enabled");
                    if (configItem != null && configItem.StringValue != null)
                    {
                        try
                        {
                            configEnabled = Convert.ToBoolean(configItem.StringValue);
                        }
                        catch (Exception)
                        {
                            // Convert.ToBoolean accepts only "True" or "False" in any letter case,
                            // with surrounding white space allowed; any other text, such as "1" or
                            // "yes", lands here.
                            throw new ConfigurationException("DiscoveryManagerComponent.Snmpv3Enabled" + " value expected from DiscoverySettings.config.xml are either true or false");
                        }
                    }
                    else
                    {
                        // A null item and an item with a null StringValue are both treated as not
                        // set, which lets the constructor store the default.
                        throw new ConfigurationException("Snmpv3Enabled Not Set");
                    }

                    break;
                case Protocol.LargeSubnetDiscovery:
                    configItem = configHelper.GetConfigurationItem("DiscoveryManagerComponent.LargeSubnetDiscovery");
                    if (configItem != null && configItem.StringValue != null)
                    {
                        try
                        {
                            configEnabled = Convert.ToBoolean(configItem.StringValue);
                        }
                        catch (Exception)
                        {
                            throw new ConfigurationException("DiscoveryManagerComponent.LargeSubnetDiscovery" + " value expected from DiscoverySettings.config.xml are either true or false");
                        }
                    }
                    else
                    {
                        throw new ConfigurationException("LargeSubnetDiscovery Not Set");
                    }

                    break;
            }

            // Reached with false only for a protocol that has no case above.
            return configEnabled;
        }
    }
}
