/*
 * A Netatmo weather-station driver built on CPLLCSDKExtension. The constructor builds a
 * placeholder station and its settings, wraps the station in a CPLLCSDKDeviceWeather, and links.
 * After each apply pass without errors, applySettings reads the client id, secret, refresh token
 * and station name. It verifies each new id and secret pair once, then queues applyLogin on the
 * thread pool. applyLogin creates a single SOLNOTECNetatmo poller and supplies its tokens, and the
 * poller's add and update callbacks feed applyDevice. applyDevice picks the matching station and
 * copies its readings into the weather device under a lock on that device. The _polling lock and
 * _halted coordinate Dispose with a login still running in the background.
 */
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SOLNOTEC.License;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.SDK.Host;
using SOLNOTEC.Support;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using static Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController;

namespace SOLNOTEC.SDK.Netatmo.Weather
{
    public class Extension : CPLLCSDKExtension
    {
        /// <summary>
        /// Guards _netatmo and _halted between Dispose and the background applyLogin.
        /// </summary>
        private readonly object _polling = new object();

        private CPLLCSDKDeviceWeather _weather;
        private SOLNOTECNetatmo _netatmo;
        /// <summary>
        /// Volatile because applyLogin reads it again outside the lock after Link.
        /// </summary>
        private volatile bool _halted;

        /// <summary>
        /// Default API address, replaced in the constructor by the fill-in parameter when one is
        /// present.
        /// </summary>
        private string _apiUrl = cs(694);
        private string _station = string.Empty;
        private string _stationID = string.Empty;
        /// <summary>
        /// _loginCredentials is the id and secret pair the poller was last started with;
        /// _checkedLogin is the last pair checkLogin confirmed.
        /// </summary>
        private string _loginCredentials = string.Empty;
        private string _checkedLogin = string.Empty;

        public Extension(DriverControllerCreationArgs args, DriverImplementationResources resources)
        : base(args, resources, getDevice(), getSettings(), cs(391))
        {
            try
            {
                onConsole?.Invoke(string.Format(cs(1101), cs(391), isTesting));

                var fillIns = new FillIns(Assembly.GetExecutingAssembly(), cs(428));

                _apiUrl = fillIns.getParameter(cs(398), cs(694));

                _weather = new CPLLCSDKDeviceWeather(this, getWeatherDevice());
                _weather.onConsole = toConsole;
                _weather.onException = onException;
                _weather.addAttributes = addAttributes;
                // Passing false stops the base from re-applying the wrapper, because this class's
                // ApplyConfigurationItems calls applyWrapper(false) itself.
                useWrapper(_weather, false);

                // The weather device's attributes are bound to this class's
                // ApplyConfigurationItems override.
                _weather.establishAttributes(ApplyConfigurationItems);
                _weather.establishProperties();

                _weather.Link();
            }
            catch (Exception caught)
            {
                onException(cs(375), caught);
            }
        }

        private SOLNOTECWeatherDevice getWeatherDevice()
            => (SOLNOTECWeatherDevice)Device;

        public override void Dispose()
        {
            onConsole?.Invoke(cs(410));

            SOLNOTECNetatmo netatmo;

            // The flag is set and the poller taken out under the lock; a background login then
            // either sees _halted or has already stored its poller here for disposal.
            lock (_polling)
            {
                _halted = true;

                netatmo = _netatmo;
                _netatmo = null;
            }

            netatmo?.Dispose();

            _weather?.Dispose();
            base.Dispose();
        }

        public override void debuggingChanged(bool on)
        {
            onConsole?.Invoke(string.Format(cs(510), cs(391), on));

            // _netatmo is null until the first login, in which case only the log line runs.
            _netatmo?.setConsole(on ? toConsole : null);
        }

        #region Device

        /// <summary>
        /// Placeholder station with an empty id that stays unavailable until applyDevice copies
        /// real data into it.
        /// </summary>
        private static SOLNOTECBaseDevice getDevice()
            => new NetatmoStation(string.Empty)
            {
                Name = cs(391),
                URL = cs(465),
                isAvailable = false,

                hasTemperature = true,
                hasHumidity = true,
                hasPressure = true,
                hasWind = true,
                hasRain = true
            };

        private static CPLLCSDKDeviceSettings getSettings()
            => new CPLLCSDKDeviceSettings()
            {
                isExtension = true,

                licenseKey = cs(320),

                isDevice = true,

                hasActions = true,
                hasEvents = true,

                ui = cs(593),
                uiTitle = cs(593),
                iconOpen = cs(423),
                iconClose = cs(423),

                promptScreen = true,
                promptPin = true,
                promptTileOnly = true,
                promptClick = false,
                promptFields = false,
                promptAuto = false,
                promptFeedback = false,
                promptPolling = false,
                promptIcons = false,

                defClick = false,
                defFeedback = false,
                defHome = false,
                defRoom = true,
                defTileOnly = false
            };

        #endregion

        #region Attributes

        /// <summary>
        /// Four visible text fields, plus two hidden saved values: the refresh token and the stamp
        /// of the last id and token pair that was entered.
        /// </summary>
        private void addAttributes()
        {
            onConsole?.Invoke(cs(553));

            // Network

            Config.addString(cs(173), cs(136), cs(51), string.Empty, false, false);

            Config.addString(cs(183), cs(158), cs(106), string.Empty, false, false);

            Config.addString(cs(533), cs(508), cs(204), string.Empty, false, false);

            Config.addString(cs(171), cs(145), cs(1102), string.Empty, false, false);

            // Internal use

            Config.addSaved(cs(427), string.Empty);
            Config.addSaved(cs(1103), string.Empty);
        }

        #endregion

        #region Properties

        protected override ConfigurationItemErrors ApplyConfigurationItems(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            try
            {
                onConsole?.Invoke(string.Format(cs(1061), cs(391), action, stepId));

                if (stepId == cs(535))
                    return null;

                base.ApplyConfigurationItems(action, stepId, values);

                // Nothing is applied when the base validation reported any error.
                bool isValid = eDict.Count == 0;
                bool isSave = action == ApplyConfigurationAction.SaveProperties;

                if (isValid)
                {
                    // Attributes are fetched first so that applySettings and the wrapper both see
                    // the current values.
                    _weather.RetrieveAttributes();

                    applySettings(isSave);
                    applyWrapper(false);

                    onConsole?.Invoke(string.Format(cs(1071), cs(391), eDict.Count));
                }
            }
            catch (Exception caught)
            {
                onException(cs(1029), caught);
            }

            return handleApplyConfigurationItemsReturn();
        }

        private void applySettings(bool isSave)
        {
            onConsole?.Invoke(string.Format(cs(895), cs(391), isSave));

            // Trim the input fields

            var clientId     = (Config.getString(cs(173)) ?? string.Empty).Trim();
            var clientSecret = (Config.getString(cs(183)) ?? string.Empty).Trim();
            var refreshToken = (Config.getString(cs(533)) ?? string.Empty).Trim();
            var station      = (Config.getString(cs(171)) ?? string.Empty).Trim();

            // Validate and store "station"

            if (station != _station)
                applyStation(station);

            if (isSave)
                applyLastStation(station);

            // Validate client id/secret

            if (clientId == string.Empty || clientSecret == string.Empty)
            {
                if (isSave)
                    eDict[clientId == string.Empty ? cs(173) : cs(183)] = cs(794);

                return;
            }

            var credentials = clientId + cs(728) + clientSecret;

            // Verify login

            if (credentials != _checkedLogin)
            {
                var auth = new SOLNOTECNetatmo();

                auth.apiUrl = _apiUrl;
                auth.onException = onException;
                auth.setConsole(isTesting ? toConsole : null);

                try
                {
                    bool? valid = auth.checkLogin(clientId, clientSecret);

                    if (valid == false)
                    {
                        eDict[cs(173)] = cs(838);

                        return;
                    }

                    if (valid == true)
                        _checkedLogin = credentials;
                }
                finally { auth.Dispose(); }
            }

            // Apply initial token if a new one was provided

            var saveToken = clientId + cs(728) + refreshToken;

            // A token counts as new only if it is non-empty and differs from the saved stamp.
            // Re-entering the same token with the same client id gives an equal stamp, so the
            // saved token is reused.
            bool newUser = refreshToken != string.Empty && saveToken != getSaveString(cs(1103));

            // With no new token and nothing saved there is nothing to log in with; this is
            // reported only on save.
            if (!newUser && getSavedToken() == string.Empty)
            {
                if (isSave)
                    eDict[cs(533)] = cs(906);

                return;
            }

            // Skips a restart when the pair is unchanged, no new token was given and a poller
            // already exists.
            if (!newUser && credentials == _loginCredentials && _netatmo != null)
                return;

            _loginCredentials = credentials;

            // Login runs off the configuration thread. The token is passed only when it is new;
            // otherwise applyLogin falls back to the saved one.
            ThreadPool.QueueUserWorkItem(state => applyLogin(clientId, clientSecret, newUser ? refreshToken : null, saveToken));
        }

        private void applyStation(string station)
        {
            onConsole?.Invoke(cs(800) + station);

            SOLNOTECWeatherDevice d = getWeatherDevice();

            // The device lock is the same one applyDevice holds, so a poll callback cannot match
            // against a half-reset station.
            lock (d)
            {
                _station          = station;
                _stationID        = string.Empty;
                d.isAvailable = false;
            }

            foreach (var ds in getStations())
                applyDevice(ds);

            // When no known station matches, the device is still pushed so its unavailable state
            // shows.
            if (_stationID == string.Empty)
                _weather.update();
        }

        private void applyLastStation(string station)
        {
            onConsole?.Invoke(cs(822) + station);

            // Verify specified station was found when station IDs were received

            List<NetatmoStation> stations = getStations();

            // An error is raised only when a name was given, nothing matched, and stations have
            // been received, so no error appears before the first poll.
            if (station == string.Empty || _stationID != string.Empty || stations.Count == 0)
                return;

            eDict[cs(171)] = cs(655) + station + cs(497) + string.Join(cs(486), stations.Select(s => s.Name));
        }

        private List<NetatmoStation> getStations()
        {
            onConsole?.Invoke(cs(481));

            // List of only the stations

            SOLNOTECNetatmo netatmo = _netatmo;

            if (netatmo != null)
                return netatmo.devices
                              .OfType<NetatmoStation>()
                              .ToList();

            return new List<NetatmoStation>();
        }

        private void applyLogin(string clientId, string clientSecret, string refreshToken, string saveToken)
        {
            onConsole?.Invoke(string.Format(cs(858), cs(391), refreshToken != null));

            try
            {
                SOLNOTECNetatmo n;

                lock (_polling)
                {
                    if (_halted)
                        return;

                    // The poller is created once and reused by later logins; its callbacks are
                    // attached only on creation.
                    if (_netatmo == null)
                    {
                        n = new SOLNOTECNetatmo();

                        n.apiUrl         = _apiUrl;
                        n.readStations = true;

                        n.pollingSeconds = SOLNOTECNetatmo.cDefault;

                        // Callbacks

                        n.onException    = onException;
                        n.onError        = onError;
                        // The closure captures this poller so that its own token is the one
                        // cleared.
                        n.onInvalidToken = () => onInvalidToken(n);
                        n.onRefreshToken = onRefreshToken;

                        n.onAdd   = applyDevice;
                        n.onUpdate = applyDevice;

                        n.setConsole(isTesting ? toConsole : null);
                        _netatmo = n;
                    }

                    n = _netatmo;
                }

                // A new token signs out the current session first; this happens outside the lock.
                if (refreshToken != null)
                    n.SignOut();

                lock (_polling)
                {
                    if (_halted)
                        return;

                    n.clientId    = clientId;
                    n.clientSecret   = clientSecret;

                    // A new token updates the saved stamp, is persisted, then handed to the
                    // poller. Otherwise a poller without a token gets the saved one.
                    if (refreshToken != null)
                    {
                        applySaveString(cs(1103), saveToken);
                        onRefreshToken(refreshToken);

                        n.refreshToken = refreshToken;
                    }
                    else if (n.refreshToken == string.Empty)
                        n.refreshToken = getSavedToken();
                }

                // Link runs outside the lock, so Dispose may take the poller meanwhile.
                n.Link();

                // Dispose may have run since the check above: tear down what Link set up after it.
                if (_halted)
                    n.Dispose();
            }
            catch (Exception caught)
            {
                onException(cs(882), caught);
            }
        }

        private void onInvalidToken(SOLNOTECNetatmo n)
        {
            onConsole?.Invoke(cs(846));

            // Clears the token in the poller and in storage. Resetting _loginCredentials stops the
            // next apply from taking the unchanged-credentials early return.
            n.refreshToken = string.Empty;
            onRefreshToken(string.Empty);

            _loginCredentials = string.Empty;
        }

        private void onRefreshToken(string refreshToken)
        {
            onConsole?.Invoke(cs(1090));
            Config.storeSavedLater(cs(427), refreshToken, ConfigurationController);
        }

        private string getSavedToken()
        {
            onConsole?.Invoke(cs(896));
            return Config.getSavedNewest(cs(427));
        }

        private string getSaveString(string key)
        {
            onConsole?.Invoke(cs(831) + key);

            return Config.getSaved<string>(key, string.Empty)
                ?? string.Empty;
        }

        private void applySaveString(string key, string value)
        {
            onConsole?.Invoke(cs(847) + key);

            try
            { Config.storeSaved(key, value ?? string.Empty, ConfigurationController); }
            catch (Exception caught)
            { onException(cs(847) + key, caught); }
        }

        #endregion

        #region NetatmoDevice<-Device callbacks

        /// <summary>
        /// Non-station devices are ignored. With no station name configured, the first station seen
        /// is taken. Otherwise a station must match the name, then the ID, ignoring case. For
        /// example, with the name "Garden", a station named "Home" is skipped and one named
        /// "garden" with ID y is matched. After that, only updates for ID y are copied.
        /// </summary>
        private void applyDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke(string.Format(cs(863), cs(391), device));

            NetatmoStation d = device as NetatmoStation;

            if (d == null)
                return;

            SOLNOTECWeatherDevice w = getWeatherDevice();

            lock (w)
            {
                if (_stationID == string.Empty)
                {
                    if (_station != string.Empty)
                        if (!_station.Equals(d.Name, StringComparison.OrdinalIgnoreCase))
                            if (!_station.Equals(d.ID,   StringComparison.OrdinalIgnoreCase))
                            {
                                onConsole?.Invoke(cs(111) + d.Name + cs(160) + d.ID + cs(61) + _station);
                                return;
                            }

                    // Remember this ID

                    _stationID = d.ID;
                }

                if (!d.ID.Equals(_stationID, StringComparison.OrdinalIgnoreCase))
                    return;

                w.SerialNumber      = d.SerialNumber;
                w.MAC               = d.MAC;
                w.Model             = d.Model;
                w.FirmwareVersion   = d.FirmwareVersion;

                w.isAvailable       = d.isAvailable;
                w.updated           = d.updated;

                w.hasElevation      = d.hasElevation;
                w.elevation         = d.elevation;

                w.temperature       = d.temperature;
                w.humidity          = d.humidity;
                w.pressure          = d.pressure;

                w.windSpeed         = d.windSpeed;
                w.windGust          = d.windGust;
                w.windDirection     = d.windDirection;

                w.isRaining         = d.isRaining;
                w.rainRate          = d.rainRate;
                w.rainToday         = d.rainToday;

                // Only sensors whose id already exists on the weather device are updated; other
                // ids are skipped.
                foreach (var ds in d.sensors)
                {
                    var dw = w.sensors.FirstOrDefault(ws => ws.id == ds.id);

                    if (dw == null)
                        continue;

                    dw.name        = ds.name;
                    dw.isPresent = ds.isPresent;

                    dw.temperature = ds.temperature;
                    dw.humidity    = ds.humidity;
                }
            }

            // Pushed outside the lock; this also runs when the station did not match the ID, after
            // an early return from the lock.
            _weather.update();
        }

        /// <summary>
        /// Poller errors are only logged and do not change any state.
        /// </summary>
        private void onError(string error)
        {
            onConsole?.Invoke(cs(841) + error);
        }

        #endregion
    }
}
