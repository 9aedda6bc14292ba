// A heated room from Netatmo's Energy range, driven through the valves or thermostat it holds.

using System;
using System.Collections.Generic;
using System.Linq;
using SOLNOTEC.BaseClass;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// A Netatmo Energy device. Represents one heated Netatmo room.
    /// </summary>
    public class NetatmoRoom : CPLLCHVACDevice, INetatmoDevice
    {
		/// <summary>
		/// The smart modes.
		/// </summary>
		public const string cSchedule	= "Schedule";
		/// <summary>
		/// These are the display names of the smart modes; applyState maps Netatmo's setpoint modes
		/// onto them.
		/// </summary>
		public const string cManual		= "Manual";
		public const string cBoost		= "Boost";
		public const string cAway		= "Away";
		public const string cFrost		= "Frost Guard";

		/// <summary>
		/// The setpoint range. cMin is also the off level for valves that can't be switched off,
		/// both in switchOff and in the off test in applyState.
		/// </summary>
		public const double cMin = 7.0;
		public const double cMax = 30.0;

		private SOLNOTECNetatmo	driver;
		private string			homeIdentifier;
		private string			roomIdentifier;

		// Writes are fire-and-forget, so a quick poll could still read the old state and carry the mode
		// straight back. Readings are ignored until the device has caught up with what was sent.
		private readonly object	stateLock = new object();
		/// <summary>
		/// DateTime.MinValue means no hold is active; sendSetpoint and applyCommand push this 60
		/// seconds ahead, and apply compares it with UtcNow.
		/// </summary>
		private DateTime		holdUntil = DateTime.MinValue;

		/// <summary>
		/// Create an empty Netatmo Energy object specifying its identity.
		/// </summary>
		/// <param name="id">The unique id of the device.</param>
		/// <param name="home">The id of the home that owns the room.</param>
		/// <param name="room">The id of the room.</param>
		public NetatmoRoom(string id, string home, string room)
		{
			ID = id;
			SerialNumber = id;

			this.setHomeId(home);
			this.setRoomId(room);
			// The room id stands in as the name until apply reads the real one.
			Name = room;

			Manufacturer = "Netatmo";
			Model = "Energy";

			isCentigrade = true;

			hasThermostat = true;
			hasSync = true;

			useSingleSetPoint = true;
			hasCurrentTemp = false;

			// Netatmo's setpoint modes map onto the standard HVAC modes and the smart modes.
			currentMode = "Cool Off";
			modes.Add("Cool Off",	"Off");
			modes.Add("Heat",		"Heat");

			// Schedule maps to Heat, the setpoint mode that applyState also reads as the schedule.
			smartModes.Add("Schedule",		"Heat");
			smartModes.Add("Manual",		"Manual");
			smartModes.Add("Boost",			"Boost");
			smartModes.Add("Away",			"Away");
			smartModes.Add("Frost Guard",	"Hg");

			// Both ranges match clampSetpoint: 7 to 30 in half-degree steps.
			foreach (var setpoint in new SOLNOTECRange[] {this.heat, this.auto})
			{
				setpoint.min = cMin;
				setpoint.max = cMax;
				setpoint.step = 0.5;
			}
		}

		/// <summary>
		/// The Netatmo module types.
		/// </summary>
		static readonly string[] moduleTypes = new string[] { "NATherm1", "NACamera", "NRV", "NAPlug" };

		#region INetatmoDevice

		/// <summary>
		/// The device as its base class.
		/// </summary>
		public SOLNOTECBaseDevice asBase { get { return this; } }

		/// <summary>
		/// The driver that owns this device, used to pass commands onward.
		/// </summary>
		public SOLNOTECNetatmo owner { get { return driver; } set { driver = value; } }

		/// <summary>
		/// The id of the home that owns this room.
		/// </summary>
		public string homeId { get { return homeIdentifier; } }

		private void setHomeId(string value)
        {
			homeIdentifier = value;
        }

		/// <summary>
		/// The id of this room.
		/// </summary>
		public string roomId { get { return roomIdentifier; } }

		private void setRoomId(string value)
        {
			roomIdentifier = value;
        }

		#endregion

		/// <summary>
		/// The home this room belongs to.
		/// </summary>
		public string Home { get; private set; } = string.Empty;

		/// <summary>
		/// Whether the valve can be switched off outright. Where it can't, the bottom of the setpoint range
		/// stands in for off.
		/// </summary>
		public bool hasOff { get; private set; }

		/// <summary>
		/// The setpoint mode as Netatmo reports it.
		/// </summary>
		public string setpointMode { get; private set; } = string.Empty;

		/// <summary>
		/// Returns a string representation of the object.
		/// </summary>
		/// <returns>A string representation of the object.</returns>
		public override string ToString()
		{
			return string.Format("{0}, Home={1}, Id={2}, HvacMode={3}, SmartMode={4}, Setpoint={5:0.0}, Temp={6:0.0}, Hum={7}, Avail={8}",
				base.ToString(), this.homeId, this.roomId, this.acMode, this.currentSmart, this.auto.value, this.currentTemp, this.humidity, this.isAvailable);
		}

		/// <summary>
		/// The rooms of a home that hold a heating module.
		/// </summary>
		/// <param name="home">The home to look in.</param>
		/// <returns>The rooms to treat as heaters.</returns>
		public static List<JObject> heatingRooms(JObject home)
		{
			// A null home, or missing modules or rooms arrays, gives empty lists, so the result is
			// then an empty list.
			var modules = (home?["modules"] as JArray)?.OfType<JObject>().ToList() ?? new List<JObject>();
			var rooms = (home?["rooms"] as JArray)?.OfType<JObject>().ToList() ?? new List<JObject>();

			return rooms.Where(room =>
			{
				var types = NetatmoRoom.roomTypes(room, modules);
				// Rooms whose only modules are cameras, or that match nothing, are left out.
				return types.Contains("NATherm1") || types.Contains("NRV") || types.Contains("NAPlug");
			}).ToList();
		}

		private static List<string> roomTypes(JObject room, List<JObject> modules)
        {
			// A room without a module_types array gets an empty list here.
			var types = (room["module_types"] as JArray)?.Select(NetatmoJson.text).ToList() ?? new List<string>();
			// For an array this is the compact JSON text of the room's module list, searched as a
			// single string below.
			var ids = NetatmoJson.text(room["modules"]);

			// A home module counts when that text contains ":" followed by its type, or when it is
			// an NAPlug and the room lists NATherm1; the result holds one entry per matching
			// module, so types can repeat.
			return modules.Where(m => ids.Contains(":" + NetatmoJson.text(m["type"]))
				|| (NetatmoJson.text(m["type"]) == "NAPlug" && types.Contains("NATherm1")))
				.Select(m => NetatmoJson.text(m["type"])).ToList();
        }

		/// <summary>
		/// Apply the readings from a Netatmo Energy room to the device.
		/// </summary>
		/// <param name="home">The home the room belongs to.</param>
		/// <param name="room">The room node.</param>
		/// <param name="state">The room's current state.</param>
		/// <param name="modules">Not used; the home's own module list is read instead.</param>
		public void apply(JObject home, JObject room, JObject state, List<JObject> modules)
		{
			onConsole?.Invoke("Netatmo Energy room '" + Name + "' settings");

			// Taken by apply, sendSetpoint and applyCommand, so a poll can't read holdUntil or
			// change the mode while a command is setting them.
			lock (this.stateLock)
			{
				// A room can be renamed on the handset or in the app at any time, so the name follows it.
				var name = NetatmoJson.text(room["name"]);
				if (name != string.Empty)
                {
					Name = name;
                }

				// A home without a name gives an empty Home and Address.
				this.Home = NetatmoJson.text(home["name"]);
				Address = this.Home;

				// What the room is built from is worked out from the home's own module list.
				var homeModules = (home["modules"] as JArray)?.OfType<JObject>().ToList() ?? new List<JObject>();
				var types = roomTypes(room, homeModules);
				// Off is only available when an NRV is among the room's types; before the first
				// apply it stays false.
				this.hasOff = types.Any(type => type == "NRV");

				// The first match wins, so a room with both NRV and NAPlug is modelled as a
				// Radiator Valve.
				Model = types.Contains("NATherm1") ? "Energy"
					: types.Contains("NRV") ? "Radiator Valve"
					: types.Contains("NAPlug") ? "Smart Thermostat"
					: "Thermostat";

				var reachable = NetatmoJson.flag(state["reachable"]);
				isAvailable = reachable.GetValueOrDefault(true);

				var measured = NetatmoJson.number(state["therm_measured_temperature"]);
				// hasCurrentTemp becomes true on the first reading and is never set back to false.
				if (measured.HasValue)
				{
					hasCurrentTemp = true;
					currentTemp = measured.Value;
				}

				var humidity = NetatmoJson.number(state["humidity"]);
				if (humidity.HasValue)
				{
					hasHumidity = true;
					this.humidity = humidity.Value;
				}

				// While Netatmo is still lagging a write, the room keeps what was sent.
				if (DateTime.UtcNow < this.holdUntil)
				{
					onConsole?.Invoke("Netatmo Energy room '" + Name + "' apply: readings held back while a command settles");
					return;
				}

				var mode = NetatmoJson.text(state["therm_setpoint_mode"]);
				var heat = NetatmoJson.number(state["therm_setpoint_temperature"]);

				this.applyState(mode, heat);
			}
		}

		private void applyState(string mode, double? temp)
		{
			onConsole?.Invoke(string.Format("Netatmo Energy room '{0}' set mode: '{1}' and setpoint of '{2}'", Name, mode, temp));

			// With a single setpoint, heat and auto always carry the same value.
			if (temp.HasValue)
            {
				this.heat.value = temp.Value;
				this.auto.value = temp.Value;
			}

			// An empty mode keeps the last one known, so a Boost command carrying no temperature
			// still leaves a valid mode.
			if (mode != string.Empty)
			{
				this.setpointMode = mode;
			}

			// The valve is off while held off, or while held at the bottom of its range on a model that can't be
			// switched off.
			var off = this.setpointMode == "Off" || (!this.hasOff && this.setpointMode == "Manual" && this.auto.value <= NetatmoRoom.cMin);

			this.acMode = off ? "Cool Off" : "Heat";
			currentMode = this.acMode;

			isOn = !off;

			// A mode not listed here leaves currentSmart as it was.
			switch (this.setpointMode)
			{
				case "Heat":
				case "Schedule":	currentSmart = cSchedule; break;
				case "Manual":		currentSmart = cManual; break;
				case "Boost":		currentSmart = cBoost; break;
				case "Away":		currentSmart = cAway; break;
				case "Hg":			currentSmart = cFrost; break;
				case "Off":			currentSmart = string.Empty; break;
			}
		}

		/// <summary>
		/// Pass a command that controls the room to the driver.
		/// </summary>
		/// <param name="command">What to do.</param>
		private void queueCommand(Action command)
		{
			onConsole?.Invoke("Netatmo Energy room '" + Name + "' setting mode");

			// With no owner the command is dropped without any message.
			owner?.enqueue(this, command);
		}

		/// <summary>
		/// Send a setpoint mode to the room.
		/// </summary>
		/// <param name="mode">The setpoint mode to command.</param>
		/// <param name="temp">The temperature the mode holds at, if it holds one.</param>
		private void sendSetpoint(string mode, double? temp)
		{
			onConsole?.Invoke(string.Format("Netatmo Energy room '{0}' mode commanded: '{1}' and temp of '{2}'", Name, mode, temp));

			// The arguments are a flat list of names and values; the room_id pair makes the
			// command apply to this room only.
			var set = new List<string> { "home_id", this.homeId, "room_id", this.roomId, "mode", mode };
			if (temp.HasValue)
            {
				// The temperature is formatted invariantly to one decimal, so 21 goes out as
				// "21.0".
				set.AddRange(new string[] { "temp", temp.Value.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) });
            }

			// When there is no owner or send returns false, no hold starts and the
			// local state doesn't change.
			if (this.owner == null || !this.owner.send("api/setroomthermpoint", set.ToArray()))
            {
				return;
            }

			// The state only settles on a later read.
			lock (this.stateLock)
			{
				// For the next 60 seconds, polls can't bring back the old mode.
				this.holdUntil = DateTime.UtcNow.AddSeconds(60);
				// Boost is sent without a temperature, so it is shown locally at cMax, 30.0.
				this.applyState(mode, mode == "Boost" ? cMax : temp);
            }
		}

		/// <summary>
		/// Send a mode to the whole home.
		/// </summary>
		/// <param name="mode">The mode to command.</param>
		private void applyCommand(string mode)
		{ 
			onConsole?.Invoke("Netatmo Energy room '" + Name + "' setting mode to " + mode);

			// No room_id is sent, so this mode goes to the whole home.
			if (this.owner == null || !this.owner.send("api/setthermmode", new string[] { "home_id", this.homeId, "mode", mode }))
            {
				return;
            }

			// The state only settles on a later read.
			lock (this.stateLock)
			{
				this.holdUntil = DateTime.UtcNow.AddSeconds(60);
				// Schedule is stored as Heat so applyState reads it as the schedule; Away and Hg
				// pass through unchanged, and the setpoint keeps its value.
				this.applyState(mode == cSchedule ? "Heat" : mode, null);
            }
        }

		// Netatmo heats in half a degree steps.
		private static double clampSetpoint(double temp)
        {
			// Clamped to 7–30, then rounded to the nearest half with ties away from zero: 21.3
			// gives 21.5, 21.25 gives 21.5, 35 gives 30.
			return Math.Round(Math.Max(NetatmoRoom.cMin, Math.Min(NetatmoRoom.cMax, temp)) * 2.0, MidpointRounding.AwayFromZero) / 2.0;
        }

		/// <summary>
		/// Set the HVAC mode on the room.
		/// </summary>
		/// <param name="mode">The mode that should be set.</param>
		public override void sendModeCommand(string mode)
		{
			onConsole?.Invoke("Netatmo Energy room '" + Name + "' mode requested: " + mode);

			// Any mode other than Cool Off and Heat is ignored.
			if (mode == "Cool Off")
			{
				this.queueCommand(this.switchOff);
				return;
			}

			if (mode == "Heat")
			{
				this.queueCommand(this.resumeHeat);
			}
		}

		/// <summary>
		/// Set the smart mode on the room.
		/// </summary>
		/// <param name="command">The smart mode to command.</param>
		public override void sendSmartCommand(string command)
		{
			onConsole?.Invoke("Netatmo Energy room '" + Name + "' smart mode requested: " + command);

			// Unknown smart mode names are ignored.
			switch (command)
			{
				case "Schedule":
					this.queueCommand(this.resumeSchedule);
					return;

				case "Manual":
					this.queueCommand(this.holdManual);
					return;

				case "Boost":
					this.queueCommand(this.sendBoost);
					return;

				case "Away":
					this.queueCommand(this.sendAway);
					return;

				case "Frost Guard":
					this.queueCommand(this.sendFrostGuard);
					return;
			}
		}

		/// <summary>
		/// Set the setpoint for Heat.
		/// </summary>
		/// <param name="temp">The temperature that should be set.</param>
		public override void setHeatTemp(double temp)
		{ 
			onConsole?.Invoke(string.Format("Netatmo Energy room '{0}' heat setpoint set to '{1}'", Name, temp));

			// The temperature is clamped before queuing, and any new setpoint puts the room into
			// Manual.
			this.queueCommand(() => this.sendSetpoint("Manual", NetatmoRoom.clampSetpoint(temp)));
        }

		/// <summary>
		/// Set the setpoint for Auto.
		/// </summary>
		/// <param name="temp">The temperature that should be set.</param>
		public override void setAutoTemp(double temp)
		{ 
			onConsole?.Invoke(string.Format("Netatmo Energy room '{0}' auto setpoint set to '{1}'", Name, temp));

			// The same command as setHeatTemp, because the room has only a single setpoint.
			this.queueCommand(() => this.sendSetpoint("Manual", NetatmoRoom.clampSetpoint(temp)));
        }

		/// <summary>
		/// Sync the Netatmo Energy device.
		/// </summary>
		public override void sync()
		{
			onConsole?.Invoke("Netatmo Energy room '" + Name + "' sync requested");

			// A refresh is asked of the owner, if there is one; the new state only arrives through
			// a later apply.
			owner?.Refresh();
		}

		#region Commands against Netatmo

		// A valve that can't be switched off is held at the bottom of its range instead.
		private void switchOff()
        {
			if (this.hasOff)
            {
				this.sendSetpoint("Off", null);
            }
			else
            {
				// applyState treats this setpoint held at cMin as off.
				this.sendSetpoint("Manual", NetatmoRoom.cMin);
            }
        }

		private void resumeHeat()
		{
			// Away and Hg are only ever sent home-wide through applyCommand, so leaving them uses
			// the home-wide schedule command; any other mode goes back to Heat for this room
			// alone.
			if (this.setpointMode == "Away" || this.setpointMode == "Hg")
			{
				this.applyCommand(NetatmoRoom.cSchedule);
            }
			else
            {
				this.sendSetpoint("Heat", null);
            }
        }

		private void resumeSchedule()
		{
			// The same branching as resumeHeat: leaving Away or Hg switches the whole home back to
			// its schedule.
			if (this.setpointMode == "Away" || this.setpointMode == "Hg")
			{
				this.applyCommand(NetatmoRoom.cSchedule);
            }
			else
            {
				this.sendSetpoint("Heat", null);
            }
        }

		private void holdManual()
		{
			// The current setpoint is re-clamped and held, so a stored 21.3 is sent as 21.5.
			this.sendSetpoint("Manual", NetatmoRoom.clampSetpoint(this.auto.value));
        }

		private void sendBoost()
		{
			this.sendSetpoint("Boost", null);
        }

		private void sendAway()
		{
			// Away applies to the whole home, not to this room alone.
			this.applyCommand("Away");
        }

		private void sendFrostGuard()
		{
			// Hg is the setpoint-mode value that Frost Guard maps to in smartModes and in
			// applyState.
			this.applyCommand("Hg");
        }

		#endregion
    }
}
