/*
 * Describes a heating or cooling device as plain state plus five abstract commands. A subclass
 * fills in the flags, readings, mode tables and setpoint ranges, and it carries out the commands.
 * ToString reports the base identity together with the on state and the current mode.
 */
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// A setpoint's bounds, its step and its current value; nothing here checks that value lies
    /// between min and max or on a step.
    /// </summary>
    public class SOLNOTECRange
    {
        public double min;
        public double max;
        public double step;
        public double value;
    }

    /// <summary>
    /// A heating or cooling device: its modes and smart modes (shown name -> device's own name),
    /// setpoints and readings, and the commands a device class carries out.
    /// </summary>
    public abstract class CPLLCHVACDevice : SOLNOTECBaseDevice
    {
        public bool isCentigrade;
        public bool hasThermostat;
        public bool hasSync;
        public bool useSingleSetPoint;
        public bool hasCurrentTemp;
        public bool hasHumidity;

        public double currentTemp;
        public double humidity;

        public bool isOn;
        public string acMode = string.Empty;
        public string currentMode = string.Empty;
        public string currentSmart = string.Empty;

        public readonly Dictionary<string, string> modes = new Dictionary<string, string>();
        public readonly Dictionary<string, string> smartModes = new Dictionary<string, string>();

        public readonly SOLNOTECRange heat = new SOLNOTECRange();
        public readonly SOLNOTECRange auto = new SOLNOTECRange();

        public abstract void sendModeCommand(string mode);
        public abstract void sendSmartCommand(string command);
        public abstract void setHeatTemp(double temp);
        public abstract void setAutoTemp(double temp);
        public abstract void sync();

        /// <summary>
        /// The base text comes first, e.g. ID "r1", Name "Lounge", empty Model, isOn true and
        /// currentMode "Heat" give "r1 'Lounge' , On=True, Mode=Heat".
        /// </summary>
        public override string ToString()
            => string.Format("{0}, On={1}, Mode={2}", base.ToString(), isOn, currentMode);
    }
}
