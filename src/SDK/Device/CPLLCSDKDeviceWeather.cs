/*
 * Shows a weather station to the host through its owner. establishProperties fixes which reading
 * names are shown, taken from the device's has-flags. updateUI builds one name-to-text dictionary
 * from the attributes, those readings, elevation, present sensors, availability and update time,
 * and hands it to the owner's show. update asks the owner to refresh only after Link and before
 * Dispose. Every read of the device's values locks the device object.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using static Crestron.DeviceDrivers.SDK.EntityModel.DelegateDataDrivenConfigurationController;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// Shows a weather station to the host: its identity, the readings it has, its sensors and
    /// whether it is available; the licence notice in their place while the owner is not licensed.
    /// The device has no actions or events: it only reads.
    /// </summary>
    public class CPLLCSDKDeviceWeather : ICPLLCDevice, ICPLLCDeviceExtension, IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action addAttributes;

        private readonly ICPLLCOwner _owner;
        private readonly SOLNOTECWeatherDevice _device;
        private Dictionary<string, string> _attributes = new Dictionary<string, string>();
        private readonly List<string> _readings = new List<string>();
        /// <summary>
        /// Set by Link and cleared by Dispose; while false, update does not reach the owner.
        /// </summary>
        private volatile bool _linked;

        public CPLLCSDKDeviceWeather(ICPLLCOwner owner, SOLNOTECWeatherDevice device)
        {
            _owner = owner;
            _device = device;
        }

        /// <summary>The owner's configuration: the fields of addAttributes, then the controller that reaches apply.</summary>
        public void establishAttributes(ApplyConfigurationItemValuesFunc apply)
        {
            onConsole?.Invoke("establishAttributes");

            addAttributes?.Invoke();
            _owner.establishConfiguration(apply);
        }

        /// <summary>The readings shown are those the device has.</summary>
        public void establishProperties()
        {
            onConsole?.Invoke("establishProperties");

            // Each has-flag selects its group of names, e.g. hasTemperature and hasWind alone give
            // temperature, wind speed, wind gust, wind direction, in that order.
            var readings = new (bool has, string[] names)[]
            {
                (_device.hasTemperature, new[] { "temperature" }),
                (_device.hasHumidity, new[] { "humidity" }),
                (_device.hasPressure, new[] { "pressure" }),
                (_device.hasWind, new[] { "wind speed", "wind gust", "wind direction" }),
                (_device.hasRain, new[] { "raining", "rain rate", "rain today" })
            };

            // The lock is on the same device object that updateUI holds while walking _readings,
            // so the list is not rebuilt mid-walk.
            lock (_device)
            {
                _readings.Clear();
                _readings.AddRange(readings.Where(r => r.has).SelectMany(r => r.names));
            }
        }

        /// <summary>From now on the device's changes show.</summary>
        public void Link()
        {
            onConsole?.Invoke("Link");

            _linked = true;
            // Calling update at once shows the current state as soon as the link begins.
            update();
        }

        public void RetrieveAttributes()
        {
            onConsole?.Invoke("RetrieveAttributes");

            lock (_device)
                _attributes = new Dictionary<string, string>
                {
                    ["name"] = _device.Name,
                    ["manufacturer"] = _device.Manufacturer,
                    ["model"] = _device.Model,
                    ["serial"] = _device.SerialNumber,
                    ["firmware"] = _device.FirmwareVersion
                };
        }

        /// <summary>The device's readings changed: the owner shows them.</summary>
        public void update()
        {
            onConsole?.Invoke("update " + _linked);

            // Before Link or after Dispose the change is dropped, not queued.
            if (_linked)
                _owner.onUpdate();
        }

        public void establishActions()
            => onConsole?.Invoke("establishActions: none");

        public void establishEvents()
            => onConsole?.Invoke("establishEvents: none");

        public void handleInitialization()
        {
            onConsole?.Invoke("handleInitialization");
            _owner.onInitialize();
        }

        public void updateUIInitialize()
        {
            onConsole?.Invoke("updateUIInitialize");
            updateUI();
        }

        public void updateUI()
        {
            onConsole?.Invoke("updateUI " + _owner.isLicensed);

            // While unlicensed, only the notice is shown and no device value is read.
            if (!_owner.isLicensed)
            {
                _owner.show(new Dictionary<string, string> { [CPLLCSDKExtensionBase.cNotice] = CPLLCSDKExtensionBase.cLicenseNotice });
                return;
            }

            Dictionary<string, string> shown;

            // Attributes are read again on each call, so a renamed device shows its new name.
            RetrieveAttributes();

            lock (_device)
            {
                shown = new Dictionary<string, string>(_attributes);

                // All nine values are boxed here, but only names listed in _readings are shown, so
                // a reading whose flag is unset never appears.
                var values = new Dictionary<string, object>
                {
                    ["temperature"] = _device.temperature,
                    ["humidity"] = _device.humidity,
                    ["pressure"] = _device.pressure,
                    ["wind speed"] = _device.windSpeed,
                    ["wind gust"] = _device.windGust,
                    ["wind direction"] = _device.windDirection,
                    ["raining"] = _device.isRaining,
                    ["rain rate"] = _device.rainRate,
                    ["rain today"] = _device.rainToday
                };

                // The invariant culture gives e.g. 1013.2 for pressure and True or False for
                // raining.
                foreach (string name in _readings)
                    shown[name] = text(values[name]);

                if (_device.hasElevation)
                    shown["elevation"] = text(_device.elevation);

                // Each present sensor adds two keys from its name, e.g. "Bedroom temperature" and
                // "Bedroom humidity"; sensors sharing a name overwrite each other, and the later
                // one wins.
                foreach (SOLNOTECWeatherSensor sensor in _device.sensors.Where(s => s.isPresent))
                {
                    shown[sensor.name + " temperature"] = text(sensor.temperature);
                    shown[sensor.name + " humidity"] = text(sensor.humidity);
                }

                shown["available"] = text(_device.isAvailable);
                // A never-set time shows as an empty string; otherwise the sortable "s" pattern is
                // used, which carries no time zone.
                shown["updated"] = _device.updated == DateTime.MinValue ? string.Empty : _device.updated.ToString("s", CultureInfo.InvariantCulture);
            }

            _owner.show(shown);
        }

        public void Dispose()
        {
            onConsole?.Invoke("Dispose");
            // Only stops further updates from reaching the owner; the device and the owner are
            // left as they are.
            _linked = false;
        }

        /// <summary>
        /// The invariant culture keeps a dot as the decimal separator whatever the controller's
        /// culture.
        /// </summary>
        private static string text(object value)
            => Convert.ToString(value, CultureInfo.InvariantCulture);
    }
}
