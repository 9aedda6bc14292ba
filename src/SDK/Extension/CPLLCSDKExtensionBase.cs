/*
 * Base class for the host's extensions: it keeps the creation arguments, a configuration named
 * after the extension's assembly, the errors of the apply in progress and the properties shown.
 * The host reaches establishConfiguration through ICPLLCOwner, which adds a licence key field
 * before the subclass builds its own. ApplyConfigurationItems then takes values into Config and
 * reports errors, and onEnd closes the apply. eDict is shared with CPLLCSDKLinker and CPLLCIO, and
 * its lock also guards the shown properties. Licence changes edit the licence field's error and go
 * through onUpdate, which raises DefinitionChanged.
 */
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.SimplSharp;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using System;
using System.Collections.Generic;
using System.Linq;
using static Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// What the host sees of an extension: its device, its configuration with the errors of the
    /// last apply, what it shows (Properties), and the licence state that gates what it shows.
    /// </summary>
    public abstract class CPLLCSDKExtensionBase : ICPLLCOwner, IDisposable
    {
        public const string cLicenseNotice = "This extension needs a licence key.";
        public const string cLicenseError = "The licence key is not valid for this controller.";
        public const string cRequired = "Required.";
        public const string cNotice = "notice";

        public Action<string> onConsole;

        /// <summary>Raised whenever what the extension shows has changed.</summary>
        public event EventHandler DefinitionChanged;

        protected string _module = string.Empty;
        protected string _licenseKey;

        /// <summary>Field -> error of the apply in progress.</summary>
        protected internal readonly Dictionary<string, string> eDict = new Dictionary<string, string>();

        /// <summary>
        /// Replaced whole by show and read only as a copy, both under the eDict lock, so a reader
        /// never sees a half-built set.
        /// </summary>
        private Dictionary<string, string> _properties = new Dictionary<string, string>();

        protected CPLLCSDKExtensionBase(DriverControllerCreationArgs args, DriverImplementationResources resources, string name)
        {
            Args = args;
            Resources = resources;
            Name = name;
            // GetType() is the derived class, so Config is named after the extension's assembly,
            // not this one's.
            Config = new CPLLCSDKConfiguration(GetType().Assembly.GetName().Name);
        }

        public DriverControllerCreationArgs Args { get; }
        public DriverImplementationResources Resources { get; }
        public string Name { get; }

        public CPLLCSDKExtensionBase Entity { get; protected set; }
        public CPLLCSDKExtensionBase Base { get; protected set; }
        public SOLNOTECBaseDevice Device { get; protected set; }
        public CPLLCSDKDeviceSettings Settings { get; protected set; }

        public CPLLCSDKConfiguration Config { get; }
        public DataDrivenConfigurationController ConfigurationController { get; set; }
        public Dictionary<string, CPLLCSDKAttribute> Attributes => Config.Attributes;

        public bool isLicensed { get; protected set; }
        public bool isTesting { get; protected set; }
        public bool hasPropertiesUI { get; private set; } = true;

        /// <summary>What the extension shows now.</summary>
        public Dictionary<string, string> Properties
        {
            get { lock (eDict) return new Dictionary<string, string>(_properties); }
        }

        public void toConsole(string text)
            => onConsole?.Invoke(text);

        public void onException(string where, Exception caught)
            => CrestronConsole.PrintLine(string.Format("{0} {1}: {2}", _module, where, caught));

        /// <summary>Shows these properties in place of the ones shown before.</summary>
        public void show(Dictionary<string, string> properties)
        {
            onConsole?.Invoke("show " + properties.Count);

            // Copies the argument, so later changes by the caller don't reach what is shown.
            lock (eDict)
                _properties = new Dictionary<string, string>(properties);

            RaiseDefinitionChangedEvent();
        }

        public void RaiseDefinitionChangedEvent()
            => DefinitionChanged?.Invoke(this, EventArgs.Empty);

        /// <summary>The host shows no configuration page for this extension.</summary>
        protected void removePropertiesUI()
        {
            onConsole?.Invoke("removePropertiesUI");
            hasPropertiesUI = false;
        }

        #region License

        public virtual void onIsLicensed()
        {
            onConsole?.Invoke("onIsLicensed");

            // Drops the error under cs(1115), the id of the licence key field added in
            // establishConfiguration; onUpdate then tells the host to read again.
            lock (eDict)
                eDict.Remove(cs(1115));

            onUpdate();
        }

        public virtual void onLicenseExpired()
        {
            onConsole?.Invoke("onLicenseExpired");

            // Puts cLicenseError on that same field; onIsLicensed removes it again.
            lock (eDict)
                eDict[cs(1115)] = cLicenseError;

            onUpdate();
        }

        public virtual void licenseStateChanged(bool licensed)
        {
            onConsole?.Invoke("licenseStateChanged " + licensed);
            // Only raises DefinitionChanged and leaves eDict alone, unlike onIsLicensed and
            // onLicenseExpired.
            RaiseDefinitionChangedEvent();
        }

        #endregion

        #region Host calls

        /// <summary>The end of an apply: its changes are taken, and on reset its errors are dropped.</summary>
        public virtual void onEnd(bool reset = false)
        {
            onConsole?.Invoke("onEnd " + reset);

            // Clears every attribute's Changed flag, so the next apply starts with nothing marked.
            foreach (CPLLCSDKAttribute attribute in Attributes.Values)
                attribute.Changed = false;

            // Without reset the errors stay, and the host can still read them through
            // handleApplyConfigurationItemsReturn.
            if (reset)
                lock (eDict)
                    eDict.Clear();
        }

        /// <summary>
        /// The parameterless form keeps the errors.
        /// </summary>
        public void onEnd()
            => onEnd(false);

        public virtual void onInitialize()
        {
            onConsole?.Invoke("onInitialize");
            onUpdate();
        }

        public virtual void onUpdate()
        {
            onConsole?.Invoke("onUpdate");
            RaiseDefinitionChangedEvent();
        }

        public virtual void Dispose()
        {
            onConsole?.Invoke("Dispose");
            // Drops all handlers, so a later onUpdate or show raises nothing.
            DefinitionChanged = null;
        }

        #endregion

        #region Configuration

        /// <summary>Gives the host a controller whose values reach the apply function.</summary>
        protected abstract void establishConfiguration(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func);

        void ICPLLCOwner.establishConfiguration(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func)
        {
            // The field is added only when Settings exists and names a licence key; with Settings
            // null the ?. yields null and the field is skipped. It goes in before the subclass's
            // own fields.
            if (!string.IsNullOrEmpty(Settings?.licenseKey))
                Config.addString(cs(1115), "Licence key", "The licence key of this extension for this controller", string.Empty, false, false);

            establishConfiguration(func);
        }

        /// <summary>
        /// Takes the host's values into Config and marks what changed; a required field left
        /// empty gets its error. The linker's retrying errors stay until it is done.
        /// </summary>
        protected virtual ConfigurationItemErrors ApplyConfigurationItems(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            onConsole?.Invoke(string.Format("ApplyConfigurationItems {0} {1}", action, stepId));

            // Clears the last apply's errors except entries whose value is cs(1126), the value
            // CPLLCSDKLinker writes while retrying, so a retrying link keeps its error across
            // applies. ToList takes the keys first because removing while enumerating a Dictionary
            // throws.
            lock (eDict)
                foreach (string key in eDict.Where(e => e.Value != cs(1126)).Select(e => e.Key).ToList())
                    eDict.Remove(key);

            // A null dictionary applies nothing; a null value reaches Config.apply as an empty
            // string.
            foreach (KeyValuePair<string, DriverEntityValue?> value in values ?? new Dictionary<string, DriverEntityValue?>())
                Config.apply(value.Key, value.Value?.ToString() ?? string.Empty);

            // Runs after the values are applied, so it sees the new ones; whitespace-only counts
            // as empty, and cRequired replaces any other error on that field.
            foreach (var item in Config.Args.Definition.Items.Where(i => i.Required && string.IsNullOrWhiteSpace(Config.getString(i.Id))))
                lock (eDict)
                    eDict[item.Id] = cRequired;

            return handleApplyConfigurationItemsReturn();
        }

        /// <summary>The errors of this apply, as the host takes them.</summary>
        public ConfigurationItemErrors handleApplyConfigurationItemsReturn()
        {
            // Copies under the lock, so the host gets a snapshot that later edits by the linker
            // don't change.
            var errors = new ConfigurationItemErrors();

            lock (eDict)
                foreach (KeyValuePair<string, string> error in eDict)
                    errors[error.Key] = error.Value;

            return errors;
        }

        #endregion
    }
}
