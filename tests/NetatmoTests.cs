/*
 * Runs the Netatmo client against Cloud, which serves cloud.account as the API and records the
 * hits per path, the added and updated device ids, the issued tokens and the logged errors. Each
 * test edits cloud.account to shape the answers, then calls Link, Refresh or poll and checks the
 * stations, home coaches or heated rooms the client built. The later tests cover token rotation
 * and revocation, error answers from the API, a refused access token, and SignOut and Dispose
 * stopping the polls.
 */
using Newtonsoft.Json.Linq;
using SOLNOTEC.Devices;
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using Xunit;
using static SOLNOTEC.Tests.Helpers;

namespace SOLNOTEC.Tests
{
    public class NetatmoTests
    {
        /// <summary>
        /// The two station ids, in the order the account lists the stations.
        /// </summary>
        const string cGarden = "70:ee:50:00:00:01";
        const string cCabin = "70:ee:50:00:00:02";

        [Fact]
        public void CheckLoginTellsRightFromWrongCredentials()
        {
            using var cloud = new Cloud();
            // checkLogin returns true for accepted credentials, false for refused ones and null
            // when the server cannot be reached. A successful check leaves one refresh token in
            // the account.
            Assert.True(cloud.client.checkLogin("sample-client", "sample-secret"));
            Assert.False(cloud.client.checkLogin("sample-client", "wrong"));
            Assert.Single(cloud.account["refresh_tokens"]);

            cloud.client.apiUrl = $"http://127.0.0.1:{NetatmoCloud.NetatmoCloud.freePort()}/";
            Assert.Null(cloud.client.checkLogin("sample-client", "sample-secret"));
        }

        [Fact]
        public void StationsAreReadUpdatedWhenChangedAndLostWhenGone()
        {
            using var cloud = new Cloud();
            // Only stations are read, so Link adds exactly the garden and cabin stations.
            cloud.client.readStations = true;
            Assert.True(cloud.client.Link());

            Assert.Equal(new[] { cGarden, cCabin }, cloud.added);
            var garden = cloud.device<NetatmoStation>(cGarden);
            Assert.Equal(("Garden", 8.3, 81L, 1013.2, 35.0), (garden.Name, garden.temperature, garden.humidity, garden.pressure, garden.elevation));
            Assert.Equal((5.0, 7.5, 270L), (garden.windSpeed, garden.windGust, garden.windDirection));
            Assert.Equal((1.2, 6.5, true), (garden.rainRate, garden.rainToday, garden.isRaining));
            Assert.Equal(NetatmoJson.time(1797000060), garden.updated);
            // Only sensors marked as present are compared.
            Assert.Equal(new[] { "indoor:21.5:45", "indoor.1:19:50", "indoor.2:17.5:55" },
                garden.sensors.Where(s => s.isPresent).Select(s => $"{s.id}:{s.temperature}:{s.humidity}"));
            Assert.True(garden.isAvailable && cloud.client.isOnline && cloud.client.isLinked);

            var culture = CultureInfo.CurrentCulture;
            // de-DE writes decimals with a comma, so parsing ToString output as JSON checks that
            // numbers are written culture-independently. The original culture is restored in
            // finally.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                var json = JObject.Parse(garden.ToString());
                Assert.Equal((8.3, true, true), ((double)json["temperature"], (bool)json["isRaining"], (bool)json["sensors"][0]["present"]));
            }
            finally { CultureInfo.CurrentCulture = culture; }

            // Changing one value of the cabin station and polling updates only that station.
            cloud.account["stations"][1]["dashboard_data"]["Temperature"] = 16.5;
            cloud.poll("api/getstationsdata");
            Assert.Equal(new[] { cCabin }, cloud.updated);
            Assert.Equal(16.5, cloud.device<NetatmoStation>(cCabin).sensors[0].temperature);

            // Removing the cabin from the answer marks it unavailable without affecting the
            // garden.
            cloud.account["stations"][1].Remove();
            cloud.poll("api/getstationsdata");
            Assert.False(cloud.device<NetatmoStation>(cCabin).isAvailable);
            Assert.True(garden.isAvailable);
        }

        [Fact]
        public void HomeCoachesAreRead()
        {
            using var cloud = new Cloud();
            cloud.client.readHomeCoaches = true;
            // The coach gets a new id before Link. With only home coaches enabled, the stations
            // endpoint is never called.
            cloud.account["homecoaches"][0]["id"] = "70:ee:50:00:00:10";
            Assert.True(cloud.client.Link());

            var coach = cloud.device<NetatmoHomeCoach>("70:ee:50:00:00:10");
            Assert.Equal("Bedroom", coach.Name);
            Assert.Equal((20.1, 52L, 1012.8, 640L), (coach.temperature, coach.humidity, coach.pressure, coach.airQuality.carbonDioxide));
            Assert.Equal(0, cloud.hits("api/getstationsdata"));
        }

        [Fact]
        public void HeatedRoomsAreReadWithoutTheCameraRoom()
        {
            using var cloud = new Cloud();
            cloud.client.readEnergy = true;
            // Only the second room gets a humidity value, so hasHumidity tells the two rooms
            // apart.
            cloud.account["homestatus"]["home1"]["rooms"][1]["humidity"] = 48;
            Assert.True(cloud.client.Link());

            Assert.Equal(new[] { "home1:r1", "home1:r2" }, cloud.client.devices.Select(d => d.ID));
            var valve = cloud.device<NetatmoRoom>("home1:r1");
            var hall = cloud.device<NetatmoRoom>("home1:r2");
            // The valve room follows the schedule in Heat mode, while the hall room is a
            // manual-mode Energy device in the home named House.
            Assert.Equal(("Living", "Radiator Valve", 20.0, 19.5, NetatmoRoom.cSchedule, "Heat"), (valve.Name, valve.Model, valve.auto.value, valve.currentTemp, valve.currentSmart, valve.acMode));
            Assert.Equal(("Hall", "Energy", NetatmoRoom.cManual, "House"), (hall.Name, hall.Model, hall.currentSmart, hall.Home));
            Assert.Equal((48.0, true, false), (hall.humidity, hall.hasHumidity, valve.hasHumidity));
        }

        [Fact]
        public void RoomCommandsReachTheCloudAndHoldAgainstPolls()
        {
            using var cloud = new Cloud();
            cloud.client.readEnergy = true;
            cloud.client.Link();
            var valve = cloud.device<NetatmoRoom>("home1:r1");
            var hall = cloud.device<NetatmoRoom>("home1:r2");
            var state = cloud.account["homestatus"]["home1"]["rooms"];

            // run sends one command and waits until the cloud records another update for that
            // room. It then checks the setpoint mode that reached the account, and the temperature
            // when one is given.
            void run(NetatmoRoom room, Action command, string mode, double? temp = null)
            {
                var before = cloud.updated.Count(id => id == room.ID);
                command();
                Assert.True(waitFor(() => cloud.updated.Count(id => id == room.ID) > before));
                var index = room == valve ? 0 : 1;
                Assert.Equal(mode, (string)state[index]["therm_setpoint_mode"]);
                if (temp != null) Assert.Equal(temp, (double)state[index]["therm_setpoint_temperature"]);
            }

            // Cool Off is sent as mode Off; locally the room is off and has no smart mode.
            run(valve, () => valve.sendModeCommand("Cool Off"), "Off");
            Assert.Equal(("Cool Off", false, ""), (valve.acMode, valve.isOn, valve.currentSmart));
            run(valve, () => valve.sendModeCommand("Heat"), "Heat");
            // 35 is limited to 30 before it is sent.
            run(valve, () => valve.setHeatTemp(35), "Manual", 30.0);
            Assert.Equal((30.0, NetatmoRoom.cManual), (valve.auto.value, valve.currentSmart));
            // 21.3 is rounded to the nearest half degree, so 21.5 is sent.
            run(valve, () => valve.setAutoTemp(21.3), "Manual", 21.5);
            run(valve, () => valve.sendSmartCommand("Boost"), "Boost");
            // Boost keeps the last manual setpoint in auto.value, so switching back to Manual
            // sends 30 again.
            Assert.Equal(30.0, valve.auto.value);
            run(valve, () => valve.sendSmartCommand("Manual"), "Manual", 30.0);
            // The hall handles Cool Off with a manual setpoint of 7 instead of mode Off.
            run(hall, () => hall.sendModeCommand("Cool Off"), "Manual", 7.0);
            Assert.Equal("Cool Off", hall.acMode);
            // Away also appears in the hall's state, although it was sent for the valve room.
            run(valve, () => valve.sendSmartCommand("Away"), "Away");
            Assert.Equal("Away", (string)state[1]["therm_setpoint_mode"]);
            // Frost Guard is sent as 'Hg'.
            run(valve, () => valve.sendSmartCommand("Frost Guard"), "Hg");
            Assert.Equal(NetatmoRoom.cFrost, valve.currentSmart);
            run(valve, () => valve.sendSmartCommand("Schedule"), "Schedule");
            Assert.Equal(NetatmoRoom.cSchedule, valve.currentSmart);

            // A poll that reports Off right after the Schedule command does not override the local
            // state, so the room keeps Schedule and Heat.
            state[0]["therm_setpoint_mode"] = "Off";
            cloud.poll("api/homestatus");
            Assert.Equal((NetatmoRoom.cSchedule, "Heat"), (valve.currentSmart, valve.acMode));

            var polls = cloud.hits("api/homestatus");
            // sync starts another homestatus poll.
            valve.sync();
            Assert.True(waitFor(() => cloud.hits("api/homestatus") > polls));
        }

        [Fact]
        public void RotatedTokensAreHandedOnAndARevokedOneSignsOut()
        {
            using var cloud = new Cloud();
            // Access tokens expire after one second, so each sleep of 1.1 seconds forces a token
            // refresh.
            cloud.account["expires_in"] = 1;
            cloud.client.readStations = true;
            cloud.client.Link();
            // After Link, the client holds the account's first refresh token, and cloud.tokens
            // records that one token.
            Assert.Equal(new[] { (string)cloud.account["refresh_tokens"][0] }, cloud.tokens);
            Assert.Equal(cloud.tokens.Single(), cloud.client.refreshToken);

            ((Newtonsoft.Json.Linq.JArray)cloud.account["refresh_tokens"]).Clear();
            // With the accepted tokens cleared and the access token expired, the refresh fails.
            // The result is one invalid-token answer, one error naming the refresh token, and
            // every device marked unavailable.
            Thread.Sleep(1100);
            cloud.poll("api/getstationsdata");
            cloud.poll("oauth2/token");

            Assert.Equal(1, cloud.invalid);
            Assert.Single(cloud.errors, e => e.Contains("refresh token"));
            Assert.All(cloud.client.devices, d => Assert.False(d.asBase.isAvailable));
        }

        [Fact]
        public void UsageLimitHoldsReads()
        {
            using var cloud = new Cloud();
            // The stations call answers with error 26. Link then fails and logs the 15-minute
            // usage-limit message.
            cloud.account["errors"]["api/getstationsdata"] = 26;
            cloud.client.readStations = true;
            Assert.False(cloud.client.Link());
            Assert.Contains("Netatmo usage limit reached, reading again in 15 minutes.", cloud.errors);

            // Refresh during the hold does not call the stations endpoint again, so the hit count
            // stays at one.
            cloud.client.Refresh();
            Thread.Sleep(500);
            Assert.Equal(1, cloud.hits("api/getstationsdata"));
        }

        [Fact]
        public void MissingScopeWarnsOnceAndOtherKindsAreRead()
        {
            using var cloud = new Cloud();
            // The home coach call answers with error 13. One warning naming read_homecoach is
            // logged, even after a second poll, and the two stations are still read.
            cloud.account["errors"]["api/gethomecoachsdata"] = 13;
            cloud.client.readStations = true;
            cloud.client.readHomeCoaches = true;
            Assert.True(cloud.client.Link());
            cloud.poll("api/gethomecoachsdata");

            Assert.Single(cloud.errors);
            Assert.Contains("read_homecoach", cloud.errors.Single());
            Assert.Equal(2, cloud.client.devices.Count);
        }

        [Fact]
        public void RefusedAccessTokenIsRefreshedAndAnUnansweredRefreshFailsOnePollOnce()
        {
            using var cloud = new Cloud();
            cloud.account["expires_in"] = 1;
            cloud.client.readStations = true;
            cloud.client.Link();
            Thread.Sleep(1100);
            // The poll after the sleep is refused once, so the client refreshes the token and
            // repeats the poll. That makes two token calls and three station reads, with the new
            // pressure and no error.
            cloud.account["stations"][0]["dashboard_data"]["Pressure"] = 1000.0;
            cloud.poll("api/getstationsdata");

            Assert.Equal(2, cloud.hits("oauth2/token"));
            Assert.Equal(3, cloud.hits("api/getstationsdata"));
            Assert.Equal(1000.0, cloud.device<NetatmoStation>(cGarden).pressure);
            Assert.Empty(cloud.errors);

            Thread.Sleep(1100);
            // With the server unreachable, one failed poll marks the client offline but keeps the
            // devices available. A further Refresh makes them unavailable.
            cloud.client.apiUrl = $"http://127.0.0.1:{NetatmoCloud.NetatmoCloud.freePort()}/";
            cloud.poll("api/getstationsdata");
            Assert.True(cloud.device<NetatmoStation>(cGarden).isAvailable);
            Assert.False(cloud.client.isOnline);
            cloud.client.Refresh();
            Assert.True(waitFor(() => !cloud.device<NetatmoStation>(cGarden).isAvailable));
        }

        [Fact]
        public void SignOutAndDisposeStopPolling()
        {
            using var cloud = new Cloud();
            cloud.client.readEnergy = true;
            cloud.client.Link();
            // SignOut clears the refresh token and marks all devices unavailable, and a Refresh
            // afterwards sends no poll.
            cloud.client.SignOut();
            Assert.All(cloud.client.devices, d => Assert.False(d.asBase.isAvailable));
            Assert.Equal("", cloud.client.refreshToken);

            var polls = cloud.hits("api/homestatus");
            cloud.client.Refresh();
            Thread.Sleep(300);
            Assert.Equal(polls, cloud.hits("api/homestatus"));

            // Handing back the last issued token lets Link succeed again.
            cloud.client.refreshToken = cloud.tokens.Last();
            Assert.True(cloud.client.Link());
            Assert.All(cloud.client.devices, d => Assert.True(d.asBase.isAvailable));

            var room = cloud.device<NetatmoRoom>("home1:r1");
            // After Dispose, a room command and a Refresh make no requests. The one extra
            // homestatus hit comes from the relink.
            cloud.client.Dispose();
            room.sendSmartCommand("Boost");
            cloud.client.Refresh();
            Thread.Sleep(300);
            Assert.Equal(polls + 1, cloud.hits("api/homestatus"));
            Assert.Equal(0, cloud.hits("api/setroomthermpoint"));
        }
    }
}
