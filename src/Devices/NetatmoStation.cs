/*
 * Maps one weather-station JSON object onto a single weather device. The constructor fixes the
 * units and creates an "indoor" temperature sensor for the base station, plus three numbered slots
 * for extra indoor modules. apply copies the name, firmware, reachability, altitude, pressure and
 * base readings, then walks the modules array. Outdoor, wind and rain modules write into
 * device-wide fields, while indoor modules fill the numbered slots in array order. The newest
 * time_utc seen across the station and its modules becomes updated.
 */
using SOLNOTEC.BaseClass;
using Newtonsoft.Json.Linq;
using System;
using System.Globalization;
using System.Linq;

namespace SOLNOTEC.Devices
{
   /// <summary>
   /// http://dev.netatmo.com/doc/restapi/getstationsdata
   /// </summary>
   public class NetatmoStation : SOLNOTECWeatherDevice, INetatmoDevice
   {
      public const string cIndoor = "indoor";
      /// <summary>
      /// Number of extra indoor slots; apply skips any indoor module beyond this count.
      /// </summary>
      public const int cIndoorModules = 3;

      private SOLNOTECNetatmo _owner;
      private string home = string.Empty;

      /// <summary>
      /// one sensor device for every weather station and every module
      /// </summary>
      public NetatmoStation(string id)
      {
         ID = id;
         SerialNumber = id;
         // Example: id "70:ee:50:aa" gives MAC "70EE50AA".
         MAC = id.Replace(":", string.Empty).ToUpperInvariant();
         Name = cIndoor;
         Manufacturer = cIndoor;
         Model = "NA01";

         isCelsius = true;
         pressureUnits = "Pa";
         isReadOnly = true; // forever

         hasPressure = true;
         hasSensors = true;

         // The base station's own reading lives under id "indoor", and the loop below adds
         // "indoor.1" to "indoor.3". apply finds these sensors with First, so these ids must stay
         // exactly as built here or First throws.
         sensors.Add(new SOLNOTECWeatherSensor()
         {
            id = cIndoor,
            name = cIndoor,
            kind = SOLNOTECWeatherSensorKind.temperature
         });
         for (var i = 1; i <= cIndoorModules; i++)
         {
            sensors.Add(new SOLNOTECWeatherSensor()
            {
               id = string.Format("{0}.{1}", cIndoor, i),
               name = string.Format("indoor.{0}", i),
               kind = SOLNOTECWeatherSensorKind.temperature
            });
         }
      }

      public SOLNOTECBaseDevice asBase { get { return this; } }
      public SOLNOTECNetatmo owner { get { return _owner; } set { _owner = value; } }
      public string Home { get { return home; } }

      private void setHome(string value)
      {
         home = value;
      }

      public override string ToString()
      {
         var buffer = string.Join(",", sensors.Select(a => a.ToString()));
         // Builds the JSON text by hand with the invariant culture, so decimals use '.'. Braces
         // are doubled to escape them in the format string, and updated is written as ticks.
         return string.Format(CultureInfo.InvariantCulture, @"{{ ""id"":""{0}"", ""name"":""{1}"", ""temperature"":{2}, ""humidity"":{3}, ""pressure"":{4}, ""windSpeed"":{5}, ""windGust"":{6}, ""windDir"":{7}, ""rainRate"":{8}, ""rainToday"":{9}, ""isRaining"":{10}, ""online"":{11}, ""updated"":{12}, ""sensors"":[{13}] }}",
            ID, Name, temperature, humidity, pressure, windSpeed, windGust, windDirection, rainRate, rainToday, isRaining ? "true" : "false", isAvailable ? "true" : "false", updated.Ticks, buffer);
      }

      public void apply(JObject json, string unused)
      {
         onConsole?.Invoke($"{cKind} {Name} apply-json");

         // Falls back to the value under "indoor" when station_name is empty, and keeps the
         // current Name if both are empty.
         var name = NetatmoJson.text(json["station_name"]);
         if (name == string.Empty) { name = NetatmoJson.text(json[cIndoor]); }
         if (name != string.Empty) { Name = name; }

         setHome(NetatmoJson.text(json[cIndoor]));

         var version = NetatmoJson.text(json["firmware"]);
         if (version != string.Empty) { FirmwareVersion = version; }

         // Any result other than an explicit false counts as reachable.
         isAvailable = NetatmoJson.flag(json["reachable"]) != false;

         var place = NetatmoJson.obj(json["place"]);
         // When place is absent, the ?. operator yields null and the elevation is left unchanged.
         var elevation = NetatmoJson.number(place?["altitude"]);
         if (elevation != null)
         {
            hasElevation = true;
            this.elevation = elevation.Value;
         }

         var data = NetatmoJson.obj(json["dashboard_data"]);
         var time = NetatmoJson.time(data?["time_utc"]);
         var pressure = NetatmoJson.number(data?["Pressure"]);
         if (pressure != null)
         {
            this.pressure = pressure.Value;
         }

         // The base station's reading is gated by the station's own reachability.
         applyModuleIndoor(sensors.First(x => x.id == cIndoor), data, isAvailable);

         // Every numbered slot is reset first, so a module missing from this response leaves its
         // slot not present.
         for (var i = 1; i <= cIndoorModules; i++)
         {
            sensors.First(x => x.id == string.Format("{0}.{1}", cIndoor, i)).isPresent = false;
         }

         var count = 0;
         // A missing or non-array "modules" value gives an empty sequence, and OfType drops
         // entries that are not objects.
         var modules = (json["modules"] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>();
         foreach (JObject module in modules)
         {
            var values = NetatmoJson.obj(module["dashboard_data"]);
            var available = NetatmoJson.flag(module["reachable"]) != false;
            var at = NetatmoJson.time(values?["time_utc"]);
            // Keeps the latest timestamp seen, whether from the station or from any module.
            if (at > time) { time = at; }

            var type = NetatmoJson.text(module["type"]);
            switch (type)
            {
               case NetatmoDevice.cOutdoor:
                  applyModuleOutdoor(values);
                  break;

               case NetatmoDevice.cWind:
                  applyModuleWind(values);
                  break;

               case NetatmoDevice.cRain:
                  applyModuleRain(values);
                  break;

               case NetatmoDevice.cIndoor:
                  // count advances once per indoor module. With two indoor modules, they fill
                  // indoor.1 and indoor.2 and indoor.3 stays not present. A fourth module makes
                  // count 4 and is skipped.
                  if (++count > cIndoorModules) break;
                  applyModuleIndoor(sensors.First(x => x.id == string.Format("{0}.{1}", cIndoor, count)), values, available);
                  break;
            }
         }

         // updated only changes when some timestamp later than DateTime.MinValue was found.
         if (time > DateTime.MinValue)
         {
            updated = time;
         }
      }

      private void applyModuleOutdoor(JObject module)
      {
         onConsole?.Invoke($"{cKind} {Name} apply-indoor");

         // The capability flags are set even when the module carries no values.
         hasTemperature = true;
         hasHumidity = true;

         var temp = NetatmoJson.number(module?["Temperature"]);
         var humid = NetatmoJson.number(module?["Humidity"]);

         if (temp != null) { temperature = temp.Value; }
         // Clamps humidity to 0..100, then rounds. 104.6 gives 100, and 47.5 rounds to even and
         // gives 48.
         if (humid != null) { humidity = (long)Math.Round(Math.Max(0, Math.Min(100, humid.Value))); }
      }

      private void applyModuleWind(JObject module)
      {
         onConsole?.Invoke($"{cKind} {Name} apply-wind");

         hasWind = true;

         var speed = NetatmoJson.number(module?["WindStrength"]);
         var gust = NetatmoJson.number(module?["GustStrength"]);
         var angle = NetatmoJson.number(module?["WindAngle"]);

         // Divides by 3.6, converting km/h to m/s at one decimal. For example, 25 gives 6.9.
         if (speed != null) { windSpeed = Math.Round(speed.Value / 3.6, 1); }
         if (gust != null) { windGust = Math.Round(gust.Value / 3.6, 1); }
         // Negative angles are ignored. 359.6 rounds to 360, and the modulo turns that into 0.
         if (angle != null && angle.Value >= 0) { windDirection = (long)Math.Round(angle.Value) % 360; }
      }

      private void applyModuleRain(JObject module)
      {
         onConsole?.Invoke($"{cKind} {Name} apply-rain");

         hasRain = true;

         var rain = NetatmoJson.number(module?["Rain"]); // has rain?
         var rate = NetatmoJson.number(module?["rain_live"]); // rain/hour
         var sum = NetatmoJson.number(module?["sum_rain_24"]); // past 24 hours

         // Negative values are clamped to 0.
         if (rate != null) { rainRate = Math.Max(0, rate.Value); }
         if (sum != null) { rainToday = Math.Max(0, sum.Value); }

         // Recomputed only when at least one value is present, and a missing one counts as 0. For
         // example, Rain 0 and rain_live 0.3 gives true.
         if (rain != null || rate != null)
         {
            isRaining = rain.GetValueOrDefault() > 0 || rate.GetValueOrDefault() > 0;
         }
      }

      private void applyModuleIndoor(
         SOLNOTECWeatherSensor sensor, JObject module, bool available)
      {
         onConsole?.Invoke($"{Name} indoor sensor {sensor.id} available={available}");

         // The sensor stays not present if the module is null, unreachable or lacks Temperature. A
         // missing humidity is stored as -1.
         sensor.isPresent = false;
         if (module == null) return;
         if (!available) return;

         var temp = NetatmoJson.number(module["Temperature"]);
         var humid = NetatmoJson.number(module["Humidity"]);

         if (temp == null) { return; }
         sensor.isPresent = available;

         sensor.temperature = temp.Value;
         sensor.humidity = humid == null ? -1 : (long)Math.Round(Math.Max(0, Math.Min(100, humid.Value)));
      }
   }
}
