/*
 * The device kinds of SOLNOTECNetatmo: readAll hands each answer on to the device's own
 * constructor and apply.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace SOLNOTEC.Devices
{
    public partial class SOLNOTECNetatmo
    {
        NetatmoStation createStation(string id)
            => new NetatmoStation(id);

        void updateStation(NetatmoStation device, JObject station)
            => device.apply(station, null);

        NetatmoHomeCoach createHomeCoach(string id)
            => new NetatmoHomeCoach(id);

        void updateHomeCoach(NetatmoHomeCoach device, JObject coach)
            => device.apply(coach, null);

        NetatmoRoom createRoom(string id, JObject home, JObject room)
            => new NetatmoRoom(id, NetatmoJson.text(home["id"]), NetatmoJson.text(room["id"]));

        void updateRoom(NetatmoRoom device, JObject home, JObject room, JObject state, List<JObject> modules)
            => device.apply(home, room, state, modules);

        static bool sameRoom(JObject state, string roomId)
            => NetatmoJson.text(state["id"]) == roomId;

        /// <summary>
        /// A device whose kind was read in this pass and whose ID the answer no longer holds.
        /// </summary>
        bool missing(INetatmoDevice device, HashSet<string> seen)
            => wasRead(device) && !seen.Contains(device.ID);
    }
}
