// A Netatmo Home Coach is read-only sensor hardware: the driver polls the station and refreshes its data,
// and this object exposes the latest reading to the program.

using System;
using System.Collections.Generic;
using SOLNOTEC.BaseClass;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// A Netatmo Home Coach device. Represents one Home Coach installed in a home.
    /// </summary>
    public class NetatmoHomeCoach : SOLNOTECSensorDevice, INetatmoDevice
    {
		/// <summary>
		/// Backing field for owner; stays null until the driver assigns it, and nothing in this
		/// class reads it besides owner.
		/// </summary>
		private SOLNOTECNetatmo driver;

		/// <summary>
		/// Create an empty Netatmo Home Coach object specifying its identity.
		/// </summary>
		/// <param name="id">The unique id of the device.</param>
		public NetatmoHomeCoach(string id)
		{
			ID = id;
			SerialNumber = id;
			// Colons are dropped and letters upper-cased, so an id of "ab:cd:01" gives a MAC of
			// "ABCD01"; a null id would throw here.
			MAC = id.Replace(":", string.Empty).ToUpperInvariant();

			Name = "Netatmo Weather Station";
			Manufacturer = "Netatmo";
			Model = "Home Coach";

			isCelsius = true;
			this.pressureUnits = "mbar";

			isReadOnly = true;

			hasTemperature = true;
			hasHumidity = true;
			hasPressure = true;
			this.airQuality.hasCarbonDioxide = true;
		}

		#region INetatmoDevice

		/// <summary>
		/// The device as its base class.
		/// </summary>
		public SOLNOTECBaseDevice asBase { get { return this; } }

		/// <summary>
		/// The driver that owns this device, used to pass refresh commands onward.
		/// </summary>
		public SOLNOTECNetatmo owner { get { return driver; } set { driver = value; } }

		#endregion

		/// <summary>
		/// Returns a string representation of the object.
		/// </summary>
		/// <returns>A string representation of the object.</returns>
		public override string ToString()
		{
			return string.Format("{0} '{1}': Temp={2:0.0}, Hum={3}, Press={4:0.0}, CO2={5}, Avail={6}, LastSeen={7}", ID, Name, temperature, humidity, pressure, airQuality.carbonDioxide, isAvailable, lastSeen.Ticks);
        }

		/// <summary>
		/// Apply the readings from a Netatmo Home Coach to the device.
		/// </summary>
		/// <param name="device">The Home Coach object from the API.</param>
		/// <param name="unused">Not used.</param>
		public void apply(JObject device, string unused)
		{
			onConsole?.Invoke("\nApplying Weather Station '" + Name + "' settings");

			// Identity.
			string name = NetatmoJson.text(device["name"]);
			// The reported name is preferred as the display name and the API id is only a
			// fallback; when both are missing or null the current Name is kept.
			if (name == string.Empty)
            {
				name = NetatmoJson.text(device["id"]);
            }
			if (name != string.Empty)
            {
				Name = name;
            }

			string firmware = NetatmoJson.text(device["firmware"]);
			if (firmware != string.Empty)
            {
				FirmwareVersion = firmware;
            }

			var reachable = NetatmoJson.flag(device["reachable"]);
			// A missing or unreadable reachable flag counts as available, so only an explicit
			// false marks the station unavailable.
			isAvailable = reachable.GetValueOrDefault(true);

			// The latest readings.
			var values = NetatmoJson.obj(device["dashboard_data"]);
			// Without a dashboard_data object the previous readings, and lastSeen, are left as
			// they were.
			if (values == null)
            {
				return;
            }

			var temp = NetatmoJson.number(values["Temperature"]);
			var hum = NetatmoJson.number(values["Humidity"]);
			var press = NetatmoJson.number(values["Pressure"]);
			var co2 = NetatmoJson.number(values["CO2"]);

			if (temp.HasValue)
            {
				temperature = temp.Value;
            }

			if (hum.HasValue)
            {
				// Humidity is clamped to 0–100 and then rounded, so 104.6 becomes 100 and 55.4
				// becomes 55.
				humidity = (long)Math.Round(Math.Max(0.0, Math.Min(100.0, hum.Value)));
            }

			if (press.HasValue)
            {
				pressure = press.Value;
            }

			if (co2.HasValue)
            {
				// Only negative values are clamped, to 0; there is no upper limit on CO2.
				airQuality.carbonDioxide = (long)Math.Round(Math.Max(0.0, co2.Value));
            }

			var seen = NetatmoJson.time(values["time_utc"]);
			// time returns DateTime.MinValue for a missing, zero or negative timestamp, so
			// lastSeen only moves when a real time came in.
			if (seen > DateTime.MinValue)
            {
				lastSeen = seen;
            }
		}
    }
}
