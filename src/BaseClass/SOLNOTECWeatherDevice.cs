/*
 * Holds a weather station's readings, each group guarded by its has-flag, plus a list of extra
 * sensors. CPLLCSDKDeviceWeather reads these under a lock on the device and shows only the groups
 * whose flag is set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SOLNOTEC.BaseClass
{
    public enum SOLNOTECWeatherSensorKind
    {
        temperature
    }

    /// <summary>One extra sensor of a weather station, such as an indoor module.</summary>
    public class SOLNOTECWeatherSensor
    {
        public string id = string.Empty;
        public string name = string.Empty;
        public SOLNOTECWeatherSensorKind kind;
        public bool isPresent;
        public double temperature;
        public long humidity;

        /// <summary>
        /// Formats with the invariant culture so the temperature keeps a dot, e.g. id "m1", name
        /// "Bedroom", present, 19.5 and 48 give { "id":"m1", "name":"Bedroom", "present":true,
        /// "temperature":19.5, "humidity":48 }.
        /// </summary>
        public override string ToString()
            => string.Format(CultureInfo.InvariantCulture, @"{{ ""id"":""{0}"", ""name"":""{1}"", ""present"":{2}, ""temperature"":{3}, ""humidity"":{4} }}", id, name, isPresent ? "true" : "false", temperature, humidity);
    }

    public class SOLNOTECWeatherDevice : SOLNOTECBaseDevice
    {
        public const string cKind = "weather";

        public bool isCelsius;
        public string pressureUnits = string.Empty;
        /// <summary>
        /// Left at DateTime.MinValue, the weather view shows an empty "updated" value.
        /// </summary>
        public DateTime updated = DateTime.MinValue;

        public bool hasTemperature;
        public bool hasHumidity;
        public bool hasPressure;
        public bool hasWind;
        public bool hasRain;
        public bool hasElevation;
        /// <summary>
        /// The weather view does not read this flag: it shows every sensor whose isPresent is set.
        /// </summary>
        public bool hasSensors;

        public double temperature;
        public long humidity;
        public double pressure;
        public double elevation;

        /// <summary>m/s</summary>
        public double windSpeed;
        public double windGust;
        /// <summary>degrees</summary>
        public long windDirection;

        public bool isRaining;
        /// <summary>mm/h</summary>
        public double rainRate;
        /// <summary>mm</summary>
        public double rainToday;

        public readonly List<SOLNOTECWeatherSensor> sensors = new List<SOLNOTECWeatherSensor>();
    }
}
