// Stand-in for the host's SDK (Crestron Home OS): not the host, only what the extension calls,
// written from its callers so that the extension builds and runs outside a controller.
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using System.Collections.Generic;

namespace Crestron.DeviceDrivers.SDK
{
    /// <summary>What the host hands a driver it creates.</summary>
    public class DriverControllerCreationArgs
    {
    }

    /// <summary>The host's resources for a driver; the host sets whether debugging is enabled.</summary>
    public class DriverImplementationResources
    {
        public DriverLogger InitLogger { get; set; } = new DriverLogger();
    }

    public class DriverLogger
    {
        public bool DebugEnabled { get; set; }
    }
}

namespace Crestron.DeviceDrivers.EntityModel.Data
{
    /// <summary>A value the host hands in for a configuration item.</summary>
    public struct DriverEntityValue
    {
        public DriverEntityValue(object value) { Value = value; }

        public object Value { get; }

        public override string ToString() => Value?.ToString() ?? string.Empty;
    }
}

namespace Crestron.DeviceDrivers.EntityModel
{
    /// <summary>One field of a driver's configuration, as the host shows it.</summary>
    public class ConfigurationItem
    {
        public string Id { get; set; }
        public string Label { get; set; }
        public string Description { get; set; }
        public string DefaultValue { get; set; }
        public bool Required { get; set; }
        public bool Secret { get; set; }
    }

    public class ConfigurationDefinition
    {
        public List<ConfigurationItem> Items { get; } = new List<ConfigurationItem>();
    }

    public class ConfigurationArgs
    {
        public ConfigurationDefinition Definition { get; } = new ConfigurationDefinition();
    }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    /// <summary>Takes the host's configuration values to the driver and its errors back.</summary>
    public abstract class DataDrivenConfigurationController
    {
        public enum ApplyConfigurationAction { ValidateProperties, ApplyProperties, SaveProperties }

        /// <summary>Field id -> error text; empty when the values are accepted.</summary>
        public class ConfigurationItemErrors : Dictionary<string, string>
        {
        }

        protected DataDrivenConfigurationController(ConfigurationArgs args) { Args = args; }

        /// <summary>The fields the host shows.</summary>
        public ConfigurationArgs Args { get; }

        /// <summary>The host hands the values of one step to the driver.</summary>
        public abstract ConfigurationItemErrors ApplyConfigurationItemValues(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values);
    }

    public class DelegateDataDrivenConfigurationController : DataDrivenConfigurationController
    {
        public delegate ConfigurationItemErrors ApplyConfigurationItemValuesFunc(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values);

        private readonly ApplyConfigurationItemValuesFunc _apply;

        /// <summary>The last two arguments are not used by this stand-in.</summary>
        public DelegateDataDrivenConfigurationController(ConfigurationArgs args, ApplyConfigurationItemValuesFunc apply, object stepEntered, object stepLeft)
        : base(args)
        {
            _apply = apply;
        }

        public override ConfigurationItemErrors ApplyConfigurationItemValues(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
            => _apply(action, stepId, values);
    }
}
