/*
 * Holds one sensor's readings, each guarded by its has-flag, with an air-quality part whose carbon
 * dioxide value counts only when hasCarbonDioxide is set.
 */
using System;

namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECAirQuality
    {
        public bool hasCarbonDioxide;
        /// <summary>ppm</summary>
        public long carbonDioxide;
    }

    public class SOLNOTECSensorDevice : SOLNOTECBaseDevice
    {
        public bool isCelsius;
        public string pressureUnits = string.Empty;

        public bool hasTemperature;
        public bool hasHumidity;
        public bool hasPressure;

        public double temperature;
        public long humidity;
        public double pressure;

        public readonly SOLNOTECAirQuality airQuality = new SOLNOTECAirQuality();

        /// <summary>
        /// Starts at DateTime.MinValue until a reading sets it.
        /// </summary>
        public DateTime lastSeen = DateTime.MinValue;
    }
}
