using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Newtonsoft.Json.Linq;
using SOLNOTEC.License;
using SOLNOTEC.Support;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>A configuration field's current value, and whether the last apply changed it.</summary>
    public class CPLLCSDKAttribute
    {
        public string Value = string.Empty;
        public bool Changed;
    }

    /// <summary>
    /// An extension's configuration: the fields the host shows (Args) with their values, and
    /// saved values that the host does not show, kept in a file so that they outlive a restart.
    /// </summary>
    public class CPLLCSDKConfiguration
    {
        public const string cSaved = SOLNOTECLicensePaths.cRoot + "/saved";
        public const int cLaterSeconds = 10;

        public Action<string> onConsole;

        private readonly string _file;
        private readonly object _locker = new object();
        private readonly JObject _saved;
        private readonly JObject _later = new JObject();
        private readonly Timer _timer;

        public CPLLCSDKConfiguration(string name)
        {
            _file = name + ".json";
            _saved = load();
            _timer = new Timer(unused => stopSavedLater());
        }

        public ConfigurationArgs Args { get; } = new ConfigurationArgs();

        public DataDrivenConfigurationController ConfigurationController { get; set; }

        public Dictionary<string, CPLLCSDKAttribute> Attributes { get; } = new Dictionary<string, CPLLCSDKAttribute>();

        /// <summary>The first field, where errors of the whole configuration go.</summary>
        public string firstKey => Args.Definition.Items.FirstOrDefault()?.Id ?? string.Empty;

        public void addString(string key, string label, string description, string value, bool required, bool secret)
        {
            onConsole?.Invoke("addString " + key);

            Args.Definition.Items.Add(new ConfigurationItem { Id = key, Label = label, Description = description, DefaultValue = value, Required = required, Secret = secret });
            Attributes[key] = new CPLLCSDKAttribute { Value = value ?? string.Empty };
        }

        public void addSaved(string key, string value)
        {
            onConsole?.Invoke("addSaved " + key);

            lock (_locker)
            {
                if (_saved[key] == null)
                    _saved[key] = value;
            }
        }

        public string getString(string key)
            => Attributes.TryGetValue(key, out CPLLCSDKAttribute attribute) ? attribute.Value : null;

        public T getSaved<T>(string key, T value)
        {
            onConsole?.Invoke("getSaved " + key);

            lock (_locker)
                return _saved[key] == null ? value : _saved[key].ToObject<T>();
        }

        /// <summary>A value still waiting to be stored, else the stored one.</summary>
        public string getSavedNewest(string key)
        {
            onConsole?.Invoke("getSavedNewest " + key);

            lock (_locker)
                return (string)(_later[key] ?? _saved[key]) ?? string.Empty;
        }

        /// <summary>Stores the value at once; the controller is the host's, whose values these belong to.</summary>
        public void storeSaved(string key, object value, DataDrivenConfigurationController controller)
        {
            onConsole?.Invoke("storeSaved " + key);

            lock (_locker)
            {
                _later.Remove(key);
                _saved[key] = JToken.FromObject(value);
                write();
            }
        }

        /// <summary>Stores the value within cLaterSeconds; values that follow each other quickly are written once.</summary>
        public void storeSavedLater(string key, object value, DataDrivenConfigurationController controller)
        {
            onConsole?.Invoke("storeSavedLater " + key);

            lock (_locker)
            {
                _later[key] = JToken.FromObject(value);
                _timer.Change(cLaterSeconds * 1000, Timeout.Infinite);
            }
        }

        /// <summary>Stores what waits at once and stops waiting.</summary>
        public void stopSavedLater()
        {
            onConsole?.Invoke("stopSavedLater");

            lock (_locker)
            {
                _timer.Change(Timeout.Infinite, Timeout.Infinite);

                if (!_later.HasValues)
                    return;

                _saved.Merge(_later);
                _later.RemoveAll();
                write();
            }
        }

        /// <summary>Takes a value the host handed in; true when it differs from the one held.</summary>
        internal bool apply(string key, string value)
        {
            if (!Attributes.TryGetValue(key, out CPLLCSDKAttribute attribute) || attribute.Value == value)
                return false;

            attribute.Value = value;
            attribute.Changed = true;
            return true;
        }

        private JObject load()
        {
            string text = SOLNOTECFile.Read(cSaved, _file);

            return text == null ? new JObject() : JObject.Parse(text);
        }

        private void write()
            => SOLNOTECFile.WriteAtomic(cSaved, _file, _saved.ToString());
    }
}
