using SOLNOTEC.BaseClass;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// A device read from a Netatmo account.
    /// </summary>
    public interface INetatmoDevice
    {
        string ID { get; }
        SOLNOTECBaseDevice asBase { get; }
        SOLNOTECNetatmo owner { get; set; }
    }

    /// <summary>
    /// How one call to Netatmo ended.
    /// </summary>
    public enum NetatmoCall
    {
        ok,
        failed,
        limited,
        noAnswer,
        refused,
        scope,
        signedOut
    }

    /// <summary>
    /// The module types of a weather station.
    /// </summary>
    public static class NetatmoDevice
    {
        public const string cOutdoor = "NAModule1";
        public const string cWind = "NAModule2";
        public const string cRain = "NAModule3";
        public const string cIndoor = "NAModule4";
    }
}
