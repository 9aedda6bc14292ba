/*
 * Holds the identity every device shares, as strings that start empty rather than null, along with
 * two availability flags and the logging callbacks; the button-list kind adds nothing to it.
 */
using System;

namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECBaseDevice
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;

        public string ID { get; set; } = string.Empty;
        public string SerialNumber { get; set; } = string.Empty;
        public string MAC { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Manufacturer { get; set; } = string.Empty;
        public string Model { get; set; } = string.Empty;
        public string FirmwareVersion { get; set; } = string.Empty;
        public string URL { get; set; } = string.Empty;
        public string Address { get; set; } = string.Empty;

        public bool isAvailable;
        public bool isReadOnly;

        /// <summary>
        /// With Model empty the text ends in a space, e.g. ID "a1" and Name "Hall" give "a1 'Hall'
        /// ".
        /// </summary>
        public override string ToString()
            => string.Format("{0} '{1}' {2}", ID, Name, Model);
    }

    /// <summary>A device shown as a list of buttons.</summary>
    public class SOLNOTECListButtonsDevice : SOLNOTECBaseDevice
    {
    }
}
