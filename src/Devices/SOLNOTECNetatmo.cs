/*
 * Reads weather stations, indoor air monitors and heated rooms from a cloud account on a timer and
 * keeps one shared device list in step with the answers. Link builds the data client and command
 * queue, runs a first read and starts polling, and every poll runs readAll. readAll fetches each
 * enabled device kind through get and merges the results into the list, then marks devices no
 * longer reported as unavailable. get runs every call under one lock, gets a bearer token through
 * fresh and refresh, and sorts each failure into an outcome that abandon, send and readAll act on.
 * dead handles lost sign-ins, stale handles passing failures, and SignOut and Dispose tear the
 * clients down.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace SOLNOTEC.Devices
{
    public partial class SOLNOTECNetatmo : SOLNOTECBaseActions
    {
        public const string cApi = "https://api.netatmo.com/";
        /// <summary>
        /// Serves both as the shortest access-token lifetime accepted and as the divisor that turns
        /// seconds into minutes in the usage-limit message.
        /// </summary>
        public const int cMinimum = 60;
        /// <summary>
        /// Default polling interval in seconds, set by the constructor.
        /// </summary>
        public const int cDefault = 300;
        /// <summary>
        /// Multiplied by 15 to give the shortest usage-limit hold, 900 seconds.
        /// </summary>
        public const int cHoldSeconds = 60;
        /// <summary>
        /// Timeout passed to Link for the data and sign-in clients; checkLogin uses its own value
        /// of 8.
        /// </summary>
        public const int cTimeout = 20;
        /// <summary>
        /// The homes list used by readRooms is fetched again only after this many seconds, or
        /// sooner when it was cleared or Link reset homesRead.
        /// </summary>
        public const int cHomesEvery = 3600;
        public const string cScopeStation = "read_station";
        public const string cScopeCoach = "read_homecoach";
        public const string cScopeEnergy = "read_thermostat write_thermostat";
        SOLNOTECHttp http;
        SOLNOTECHttp login;
        SOLNOTECPolling poll;
        PCQueue<Action> queue;
        JArray homes;
        /// <summary>
        /// Set once by Dispose and read from polling and queue threads, so it is volatile; every
        /// entry point checks it before starting work.
        /// </summary>
        volatile bool stopping;
        /// <summary>
        /// Set by dead so the lost-token error and onInvalidToken fire once; a successful readAll
        /// or SignOut clears it.
        /// </summary>
        bool tokenLost;
        /// <summary>
        /// Stops the credential-rejected error from repeating on every failed refresh until a
        /// refresh succeeds or SignOut clears it.
        /// </summary>
        bool loginRejected;
        /// <summary>
        /// Bumped by SignOut; readAll compares it with the value it started with to learn that a
        /// sign-out happened while it was reading.
        /// </summary>
        volatile int session;
        /// <summary>
        /// Counts consecutive stale results; stale marks devices unavailable when it reaches 2, and
        /// a successful read or SignOut sets it back to 0.
        /// </summary>
        int failures;
        /// <summary>
        /// Called with each new refresh token the backend returns, so the caller can persist it.
        /// </summary>
        public Action<string> onRefreshToken;
        bool withStations;
        bool withCoaches;
        bool withEnergy;
        /// <summary>
        /// Guards list, scopeWarned and readTypes.
        /// </summary>
        readonly object listLock = new object();
        /// <summary>
        /// Keeps Link calls from running at the same time.
        /// </summary>
        readonly object linking = new object();
        /// <summary>
        /// Held around every backend call in get and around SignOut and the client disposal in
        /// Dispose, so clients are never swapped or disposed in the middle of a request.
        /// </summary>
        readonly object sync = new object();
        readonly List<INetatmoDevice> list = new List<INetatmoDevice>();
        readonly HashSet<string> scopeWarned = new HashSet<string>();
        /// <summary>
        /// Names of the device types whose most recent read got an answer; readAll clears it first,
        /// and wasRead consults it.
        /// </summary>
        readonly HashSet<string> readTypes = new HashSet<string>();
        /// <summary>
        /// Address the sign-in client was built for; refresh rebuilds that client when apiUrl no
        /// longer matches it.
        /// </summary>
        string loginApi = string.Empty;
        string accessToken = string.Empty;
        /// <summary>
        /// UTC time after which fresh asks for a new access token.
        /// </summary>
        DateTime accessUntil = DateTime.MinValue;
        /// <summary>
        /// UTC time before which get returns limited without calling the backend.
        /// </summary>
        DateTime limitedUntil = DateTime.MinValue;
        DateTime homesRead = DateTime.MinValue;
        readonly object reading = new object();
        string clientIdText = string.Empty;
        string clientSecretText = string.Empty;
        string refreshTokenText = string.Empty;
        string apiUrlText = cApi;
        public SOLNOTECNetatmo() { pollingSeconds = cDefault; }
        public string clientId
        {
            get { return clientIdText; }
            set { clientIdText = value; }
        }
        public string clientSecret
        {
            get { return clientSecretText; }
            set { clientSecretText = value; }
        }
        public string refreshToken
        {
            get { return refreshTokenText; }
            set { refreshTokenText = value; }
        }
        /// <summary>
        /// refresh rebuilds its sign-in client when this changes, but Link builds the data client
        /// only while http is null, so that client keeps its address until SignOut or Dispose
        /// clears it.
        /// </summary>
        public string apiUrl
        {
            get { return apiUrlText; }
            set { apiUrlText = value; }
        }
        public bool readStations
        {
            get { return withStations; }
            set { withStations = value; }
        }
        public bool readHomeCoaches
        {
            get { return withCoaches; }
            set { withCoaches = value; }
        }
        public bool readEnergy
        {
            get { return withEnergy; }
            set { withEnergy = value; }
        }
        /// <summary>
        /// Returns a copy taken under listLock, so callers can enumerate it while a read adds
        /// devices to the shared list.
        /// </summary>
        public List<INetatmoDevice> devices
        {
            get
            {
                lock (listLock)
                {
                    return list.ToList();
                }
            }
        }
        public override string ToString() => string.Format("Netatmo ({0} devices)", devices.Count);
        /// <summary>
        /// Pushes the console callback to every existing device and helper; each helper field is
        /// read once into a local so that a concurrent SignOut or Dispose setting it to null
        /// between the check and the use cannot cause a null dereference.
        /// </summary>
        public void setConsole(Action<string> console)
        {
            onConsole = console;
            lock (listLock)
            {
                foreach (INetatmoDevice device in list)
                {
                    device.asBase.onConsole = console;
                }
            }
            SOLNOTECHttp client = http;
            if (client != null) client.onConsole = console;
            SOLNOTECHttp signIn = login;
            if (signIn != null) signIn.onConsole = console;
            PCQueue<Action> commands = queue;
            if (commands != null) commands.onConsole = console;
            SOLNOTECPolling polling = poll;
            if (polling != null) polling.onConsole = console;
        }
        /// <summary>Returns true if the credentials are accepted by Netatmo, false if the backend rejects them, or null if it cannot be determined (no answer).</summary>
        public bool? checkLogin(string clientId, string clientSecret)
        {
            onConsole?.Invoke("checkLogin " + clientId);
            try
            {
                using (SOLNOTECHttp check = new SOLNOTECHttp(false, true))
                {
                    check.onConsole = onConsole;
                    check.onException = onException;
                    check.Link(apiUrl, 8, "application/json");
                    // Sends a refresh grant with a placeholder refresh token through a throwaway
                    // client, so only the client credentials are tested and no stored token is
                    // used or rotated.
                    string body = check.postString("oauth2/token", SOLNOTECHttp.form(new[] { "grant_type", "refresh_token", "refresh_token", "check", "client_id", clientId ?? string.Empty, "client_secret", clientSecret ?? string.Empty }), null, "application/x-www-form-urlencoded") ?? string.Empty;
                    if (!check.Answered)
                    {
                        return null;
                    }
                    // A client error means the id or secret is wrong.
                    if (body.Contains("invalid_client"))
                    {
                        return false;
                    }
                    // A grant error means the credentials passed and only the placeholder token
                    // was refused, so the credentials count as accepted.
                    if (body.Contains("invalid_grant"))
                    {
                        return true;
                    }
                    // Any other answer is false only on a bare 401; everything else stays
                    // undetermined.
                    return check.Status == 401 ? false : null;
                }
            }
            catch (Exception ex)
            {
                onException?.Invoke("checkLogin", ex);
            }
            return null;
        }
        /// <summary>True=refreshed, False=refresh token revoked, null=could not confirm.</summary>
        bool? refresh()
        {
            onConsole?.Invoke("refresh");
            if (string.IsNullOrEmpty(refreshToken))
            {
                return false;
            }
            // The token presented is kept so that the stored value is replaced only if nothing
            // else changed it during the call, such as SignOut emptying it.
            string presented = refreshToken;
            try
            {
                if (stopping)
                {
                    return null;
                }
                // The sign-in client is created lazily and rebuilt when apiUrl changes, disposing
                // the old one first.
                if (login == null || loginApi != apiUrl)
                {
                    login?.Dispose();
                    SOLNOTECHttp created = new SOLNOTECHttp(false, true);
                    created.onConsole = onConsole;
                    created.onException = onException;
                    created.Link(apiUrl, cTimeout, "application/json");
                    login = created;
                    loginApi = apiUrl;
                }
                string body = login.postString("oauth2/token", SOLNOTECHttp.form(new[] { "grant_type", "refresh_token", "refresh_token", presented, "client_id", clientId ?? string.Empty, "client_secret", clientSecret ?? string.Empty }), null, "application/x-www-form-urlencoded") ?? string.Empty;
                if (!login.Answered)
                {
                    return null;
                }
                if (!login.Succeeded)
                {
                    onConsole?.Invoke(string.Format("refresh: {0} {1}", login.Status, body));
                    // Rejected app credentials return null, not false, so fresh treats them as an
                    // unconfirmed sign-in that the poll counts through stale, and does not drop
                    // the refresh token through dead.
                    if (body.Contains("invalid_client") || login.Status == 401)
                    {
                        if (!loginRejected) onError?.Invoke(string.Format("Netatmo rejected the app credentials ({0}).", login.Status));
                        loginRejected = true;
                        return null;
                    }
                    // A failure the client sorts as retry-later stays undetermined; any other
                    // refusal means the refresh token itself is no longer accepted.
                    return login.Outcome == HttpOutcome.Later ? null : false;
                }
                JObject result = JObject.Parse(body);
                string token = NetatmoJson.text(result["access_token"]);
                if (token == string.Empty)
                {
                    return false;
                }
                // The lifetime defaults to 10800 seconds when missing, and the expiry is moved 120
                // seconds earlier with a floor of cMinimum: 10800 gives 10680 seconds, while 100
                // gives max(60, -20) = 60.
                int lifetime = (int)(NetatmoJson.number(result["expires_in"]) ?? 10800);
                accessToken = token;
                accessUntil = DateTime.UtcNow.AddSeconds(Math.Max(cMinimum, lifetime - 120));
                // Netatmo tells us what to present next. Always keep the newest one, because if we lose this
                // value we cannot sign in again without going through the OAuth website.
                string next = NetatmoJson.text(result["refresh_token"]);
                if (next != string.Empty && next != refreshToken && refreshToken == presented)
                {
                    refreshToken = next;
                    onRefreshToken?.Invoke(next);
                }
                // The data client may not exist yet; Link attaches the current token when it
                // creates the client.
                http?.AddBearerAuthentication(accessToken);
                loginRejected = false;
                return true;
            }
            catch (Exception ex)
            {
                onException?.Invoke("refresh", ex);
            }
            return null;
        }
        /// <summary>
        /// Returns true when a usable access token is present, refreshing it first if it has
        /// expired or was cleared; a revoked refresh token goes to dead, and an unconfirmed refresh
        /// is only logged: readAll counts the poll that nothing answered through stale, once.
        /// </summary>
        bool fresh()
        {
            onConsole?.Invoke("fresh");
            if (accessToken != string.Empty && DateTime.UtcNow < accessUntil)
            {
                return true;
            }
            bool? ok = refresh();
            if (ok == false)
            {
                dead("Netatmo no longer accepts the refresh token, sign in again.");
            }
            else if (ok == null)
            {
                onConsole?.Invoke("Netatmo sign-in could not be confirmed (" + (login != null && login.Answered ? login.Status.ToString() : "no answer") + ").");
            }
            return ok == true;
        }
        /// <summary>
        /// Clears the access token, takes the integration offline, tells polling the read failed
        /// and marks every device unavailable, each time it is called.
        /// </summary>
        void dead(string why)
        {
            onConsole?.Invoke("dead " + why);
            accessToken = string.Empty;
            isOnline = false;
            poll?.Failed();
            invalid(false);
            // One signal is enough: stopping polling is what stops the re-sign-in, and the service does not have to act.
            if (tokenLost) return;
            tokenLost = true;
            onError?.Invoke(why);
            onInvalidToken?.Invoke();
        }
        /// <summary>
        /// Sends a GET when body is null, otherwise a form POST, and returns the parsed JSON
        /// answer, or null with outcome and message saying why. Every call holds the sync lock, so
        /// requests and token refreshes never overlap. Example: a token refused on the first pass
        /// clears accessToken, so fresh refreshes it on the second pass; a refusal on the second
        /// pass returns refused.
        /// </summary>
        JObject get(string address, string body, out NetatmoCall outcome, out string message)
        {
            onConsole?.Invoke("get " + address + " " + body);
            message = string.Empty;
            outcome = NetatmoCall.refused;
            lock (sync)
            {
                // After the backend refuses the token, make one more attempt with a refreshed token.
                for (int pass = 0; pass < 2; pass++)
                {
                    if (stopping || http == null)
                    {
                        return none(NetatmoCall.noAnswer, out outcome);
                    }
                    if (limited())
                    {
                        return none(NetatmoCall.limited, out outcome);
                    }
                    if (!fresh())
                    {
                        // signedOut is reported only once dead has cleared the token and set
                        // tokenLost; other sign-in failures look like no answer, so callers wait
                        // for the next poll.
                        return none(accessToken == string.Empty && tokenLost ? NetatmoCall.signedOut : NetatmoCall.noAnswer, out outcome);
                    }
                    string text = body == null ? http.getString(address, 1) : http.postString(address, body, null, "application/x-www-form-urlencoded");
                    if (!http.Answered)
                    {
                        return none(NetatmoCall.noAnswer, out outcome);
                    }
                    JObject parsed = null;
                    try
                    {
                        parsed = JObject.Parse(text ?? string.Empty);
                    }
                    catch { }
                    if (http.Succeeded)
                    {
                        if (parsed == null)
                        {
                            return none(NetatmoCall.failed, out outcome);
                        }
                        outcome = NetatmoCall.ok;
                        return parsed;
                    }
                    // The backend rejects the token with the error message in the body; the status may not
                    // say 401 at all. Read the message before deciding what the answer means.
                    JObject error = NetatmoJson.obj(parsed?["error"]);
                    string code = NetatmoJson.text(error?["code"]);
                    message = NetatmoJson.text(error?["message"]);
                    onConsole?.Invoke(string.Format("get {0}: {1} {2} {3}", address, http.Status, code, message));
                    // Error code 26 is handled like HTTP 429. The hold is the longer of 900
                    // seconds and the polling interval: with the default 300 the message says 15
                    // minutes, and with a polling interval of 1200 it says 20.
                    if (code == "26" || http.Status == 429)
                    {
                        int held = Math.Max(cHoldSeconds * 15, pollingSeconds);
                        limitedUntil = DateTime.UtcNow.AddSeconds(held);
                        onError?.Invoke(string.Format("Netatmo usage limit reached, reading again in {0} minutes.", held / cMinimum));
                        return none(NetatmoCall.limited, out outcome);
                    }
                    // Error code 13 is reported as scope, which abandon turns into a one-time
                    // warning while the other device kinds are still read.
                    if (code == "13")
                    {
                        return none(NetatmoCall.scope, out outcome);
                    }
                    if (code == "2" || code == "3" || (code == string.Empty && http.Outcome == HttpOutcome.Refused))
                    {
                        // Only a rejected token may be retried. Everything else would just double the traffic.
                        accessToken = string.Empty;
                        if (pass == 0)
                        {
                            continue;
                        }
                        return none(NetatmoCall.refused, out outcome);
                    }
                    // Failures the client sorts as retry-later become noAnswer and stay silent;
                    // all others become failed, which send reports.
                    return none(http.Outcome == HttpOutcome.Later ? NetatmoCall.noAnswer : NetatmoCall.failed, out outcome);
                }
                return none(NetatmoCall.refused, out outcome);
            }
        }
        /// <summary>
        /// Writes the result to the out parameter and returns null, so every early exit in get is a
        /// single return statement.
        /// </summary>
        JObject none(NetatmoCall result, out NetatmoCall outcome)
        {
            onConsole?.Invoke(string.Format("call: {0}", result));
            outcome = result;
            return null;
        }
        bool limited()
        {
            onConsole?.Invoke(string.Format("limited until {0}", limitedUntil));
            return DateTime.UtcNow < limitedUntil;
        }
        /// <summary>
        /// Warns once for each area; Link clears the set, so a new Link warns again. Both heating
        /// calls pass the same area name and share one warning.
        /// </summary>
        void missingScope(string what, string scope)
        {
            onConsole?.Invoke("missingScope " + what);
            lock (listLock)
            {
                if (!scopeWarned.Add(what))
                {
                    return;
                }
            }
            onError?.Invoke("Netatmo gives no access to " + what + ", sign in again with the scope " + scope + ".");
        }
        /// <summary>
        /// Returns whether the first read succeeded. Without a refresh token it reports the sign-in
        /// as missing and does not set isLinked, but polling still starts, and each poll then
        /// returns at once from readAll.
        /// </summary>
        public bool Link()
        {
            onConsole?.Invoke("Link");
            if (stopping)
            {
                return false;
            }
            bool ok = false;
            lock (linking)
            {
                onBegin?.Invoke();
                try
                {
                    // Any earlier polling is disposed first, so an old timer cannot read while
                    // this link sets things up.
                    poll?.Dispose();
                    poll = null;
                    if (http == null)
                    {
                        SOLNOTECHttp client = new SOLNOTECHttp(false, true);
                        client.onConsole = onConsole;
                        client.onException = onException;
                        client.Link(apiUrl, cTimeout, "application/json");
                        if (accessToken != string.Empty)
                        {
                            client.AddBearerAuthentication(accessToken);
                        }
                        http = client;
                    }
                    if (queue == null)
                    {
                        // The queue runs each queued action on its own thread; enqueue wraps
                        // commands so a throwing one does not escape.
                        PCQueue<Action> commands = new PCQueue<Action>("Netatmo commands", ThreadPriority.Normal, 100);
                        commands.onConsole = onConsole;
                        commands.onException = onException;
                        commands.onDequeued = action => action();
                        queue = commands;
                    }
                    lock (listLock)
                    {
                        scopeWarned.Clear();
                    }
                    // Resetting this makes the next readRooms fetch the homes list again instead
                    // of waiting out the hour.
                    homesRead = DateTime.MinValue;
                    if (string.IsNullOrEmpty(refreshToken))
                    {
                        onError?.Invoke("Netatmo is not signed in.");
                        onInvalidToken?.Invoke();
                    }
                    else
                    {
                        try
                        {
                            ok = read();
                        }
                        catch (Exception ex)
                        {
                            onException?.Invoke("Link read", ex);
                        }
                        isLinked = true;
                    }
                    // Polling starts only after the first read, with a 60 second minimum interval
                    // and backoff up to 1800 seconds; each timeout calls polled.
                    SOLNOTECPolling polling = new SOLNOTECPolling();
                    polling.onConsole = onConsole;
                    polling.onException = onException;
                    polling.onTimedout = polled;
                    polling.minimum = 60;
                    polling.backoffMaximum = 1800;
                    poll = polling;
                    polling.Start(pollingSeconds);
                    // Dispose may have run during the first read; the timer just created is then
                    // torn down so nothing polls after disposal.
                    if (stopping)
                    {
                        polling.Dispose();
                        poll = null;
                    }
                }
                catch (Exception ex)
                {
                    onException?.Invoke("Link", ex);
                }
                onEnd?.Invoke();
            }
            return ok;
        }
        bool read()
        {
            onConsole?.Invoke("read");
            // The reading lock keeps the first read in Link, timer polls and Refresh from running
            // readAll at the same time.
            lock (reading)
            {
                return readAll();
            }
        }
        /// <summary>
        /// Returns true only when at least one enabled device kind answered. Kinds are read in
        /// order: stations, home coaches, then rooms. A lost sign-in abandons the whole read, while
        /// a kind that fails in any other way is skipped. The seen set collects every device ID
        /// reported in this pass.
        /// </summary>
        bool readAll()
        {
            HashSet<string> seen = new HashSet<string>();
            onConsole?.Invoke("readAll");
            if (stopping || string.IsNullOrEmpty(refreshToken))
            {
                return false;
            }
            // Captured so that a SignOut during this read can be detected at the end.
            int started = session;
            bool any = false;
            bool wanted = false;
            lock (listLock)
            {
                readTypes.Clear();
            }
            if (readStations)
            {
                wanted = true;
                NetatmoCall outcome;
                string message;
                JObject answer = get("api/getstationsdata", null, out outcome, out message);
                // True only for a lost sign-in or a refused token; a missing scope, usage limit or
                // no answer leaves answer null and lets the next kind be read.
                if (abandon(answer, outcome, message, "weather stations", cScopeStation))
                {
                    return false;
                }
                if (answer != null)
                {
                    any = true;
                    lock (listLock)
                    {
                        readTypes.Add(typeof(NetatmoStation).Name);
                    }
                    foreach (JObject station in (NetatmoJson.obj(answer["body"])?["devices"] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
                    {
                        merge<NetatmoStation>(NetatmoJson.text(station["_id"]), seen, createStation, device => updateStation(device, station));
                    }
                }
            }
            if (readHomeCoaches)
            {
                wanted = true;
                NetatmoCall outcome;
                string message;
                JObject answer = get("api/gethomecoachsdata", null, out outcome, out message);
                if (abandon(answer, outcome, message, "home coaches", cScopeCoach))
                {
                    return false;
                }
                if (answer != null)
                {
                    any = true;
                    lock (listLock)
                    {
                        readTypes.Add(typeof(NetatmoHomeCoach).Name);
                    }
                    foreach (JObject coach in (NetatmoJson.obj(answer["body"])?["devices"] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
                    {
                        merge<NetatmoHomeCoach>(NetatmoJson.text(coach["_id"]), seen, createHomeCoach, device => updateHomeCoach(device, coach));
                    }
                }
            }
            if (readEnergy)
            {
                wanted = true;
                bool? rooms = readRooms(seen);
                if (rooms == false)
                {
                    return false;
                }
                if (rooms == true)
                {
                    any = true;
                }
            }
            // Nothing is enabled, so there is nothing to fail and stale is not called.
            if (!wanted)
            {
                return false;
            }
            // Every enabled kind failed, for example all rate-limited; this counts as a failure
            // toward the two-in-a-row limit in stale.
            if (!any)
            {
                stale("Netatmo returned nothing that could be read.");
                return false;
            }
            isOnline = true;
            failures = 0;
            // A later token loss will raise its error and onInvalidToken again.
            tokenLost = false;
            poll?.Succeeded();
            // Devices the missing check picks against this pass's IDs are marked unavailable, and
            // only they get an update.
            foreach (INetatmoDevice device in devices.Where(d => missing(d, seen)))
            {
                device.asBase.isAvailable = false;
                onUpdate?.Invoke(device.asBase);
            }
            // SignOut ran during this read, so the integration goes offline again and devices
            // merged after it are marked unavailable again.
            if (started != session)
            {
                isOnline = false;
                invalid(false);
            }
            return true;
        }
        bool wasRead(INetatmoDevice device)
        {
            onConsole?.Invoke("wasRead " + device.ID);
            lock (listLock)
            {
                return readTypes.Contains(device.GetType().Name);
            }
        }
        /// <summary>
        /// Returns true when the caller should abandon the whole read: a sign-out already reported,
        /// or a refusal passed on to dead, which uses the backend's message. A scope refusal only
        /// warns and returns false.
        /// </summary>
        bool abandon(JObject answer, NetatmoCall outcome, string message, string what, string scope)
        {
            onConsole?.Invoke(string.Format("{0}: {1}", what, outcome));
            if (answer != null)
            {
                return false;
            }
            if (outcome == NetatmoCall.signedOut)
            {
                return true;
            }
            if (outcome == NetatmoCall.refused)
            {
                dead("Netatmo refused reading " + what + " (" + message + ").");
                return true;
            }
            if (outcome == NetatmoCall.scope)
            {
                missingScope(what, scope);
            }
            return false;
        }
        /// <summary>
        /// Finds the device with this ID in the shared list or creates it, then applies update
        /// outside the lock. A new device raises onAdd; an existing one raises onUpdate only when
        /// its ToString text changed, so unchanged readings stay quiet. Empty IDs are ignored and
        /// are not added to seen.
        /// </summary>
        void merge<T>(string id, HashSet<string> seen, Func<string, T> create, Action<T> update) where T : class, INetatmoDevice
        {
            onConsole?.Invoke("merge " + typeof(T).Name + " " + id);
            if (id == string.Empty)
            {
                return;
            }
            seen.Add(id);
            T device;
            bool added = false;
            lock (listLock)
            {
                // The lookup matches the ID across all device types and then casts to T.
                device = list.FirstOrDefault(d => d.ID == id) as T;
                if (device == null)
                {
                    device = create(id);
                    device.asBase.onConsole = onConsole;
                    device.asBase.onException = onException;
                    device.owner = this;
                    list.Add(device);
                    added = true;
                }
            }
            try
            {
                string before = device.ToString();
                update(device);
                if (added)
                {
                    onAdd?.Invoke(device.asBase);
                }
                else if (device.ToString() != before)
                {
                    onUpdate?.Invoke(device.asBase);
                }
            }
            catch (Exception ex)
            {
                onException?.Invoke("merge " + id, ex);
            }
        }
        /// <summary>
        /// Returns false when the read must be abandoned, null when the homes list or some home
        /// status went unanswered, and true when every home with heating rooms was read; an empty
        /// homes list also gives true.
        /// </summary>
        bool? readRooms(HashSet<string> seen)
        {
            onConsole?.Invoke("readRooms");
            // Read once: a SignOut may clear the cache while this read runs.
            JArray known = homes;
            if (known == null || DateTime.UtcNow - homesRead > TimeSpan.FromSeconds(cHomesEvery))
            {
                NetatmoCall outcome;
                string message;
                JObject answer = get("api/homesdata", null, out outcome, out message);
                if (abandon(answer, outcome, message, "heating", cScopeEnergy))
                {
                    return false;
                }
                if (answer == null)
                {
                    return null;
                }
                // A missing homes array becomes empty, so homes is never null after a successful
                // fetch and is not fetched again for an hour.
                known = NetatmoJson.obj(answer["body"])?["homes"] as JArray ?? new JArray();
                homes = known;
                homesRead = DateTime.UtcNow;
            }
            bool complete = true;
            bool listed = true;
            foreach (JObject home in known.OfType<JObject>())
            {
                string homeId = NetatmoJson.text(home["id"]);
                List<JObject> heating = NetatmoRoom.heatingRooms(home);
                if (homeId == string.Empty || heating.Count == 0)
                {
                    continue;
                }
                NetatmoCall outcome;
                string message;
                JObject status = get("api/homestatus?home_id=" + Uri.EscapeDataString(homeId), null, out outcome, out message);
                if (abandon(status, outcome, message, "heating", cScopeEnergy))
                {
                    return false;
                }
                if (status == null)
                {
                    listed = false;
                    complete = false;
                    continue;
                }
                JObject state = NetatmoJson.obj(NetatmoJson.obj(status["body"])?["home"]);
                List<JObject> roomStates = (state?["rooms"] as JArray)?.OfType<JObject>().ToList() ?? new List<JObject>();
                List<JObject> modules = (state?["modules"] as JArray)?.OfType<JObject>().ToList() ?? new List<JObject>();
                foreach (JObject room in heating)
                {
                    string roomId = NetatmoJson.text(room["id"]);
                    JObject roomState = roomStates.FirstOrDefault(s => sameRoom(s, roomId));
                    if (roomState != null)
                    {
                        // Room devices get the ID homeId:roomId, so home h1 with room r2 becomes
                        // h1:r2; a room with no matching status entry is skipped and not added to
                        // seen.
                        merge<NetatmoRoom>(homeId + ":" + roomId, seen, id => createRoom(id, home, room), device => updateRoom(device, home, room, roomState, modules));
                    }
                }
            }
            // The room type counts as read only when every home status was answered.
            if (listed)
            {
                lock (listLock)
                {
                    readTypes.Add(typeof(NetatmoRoom).Name);
                }
            }
            if (!complete)
            {
                return null;
            }
            return true;
        }
        /// <summary>
        /// Marks the integration offline and backs polling off. Devices are marked unavailable only
        /// on the second failure in a row, and because the test is equality, not again on the third
        /// or later until a success resets the count.
        /// </summary>
        void stale(string why)
        {
            onConsole?.Invoke("stale " + why);
            isOnline = false;
            poll?.Failed();
            failures++;
            if (failures == 2)
            {
                invalid(false);
            }
        }
        /// <summary>
        /// Only devices whose availability differs from active are changed, so each device raises
        /// at most one update per call.
        /// </summary>
        void invalid(bool active)
        {
            onConsole?.Invoke(string.Format("available: {0}", active));
            foreach (INetatmoDevice device in from d in devices where d.asBase.isAvailable != active select d)
            {
                device.asBase.isAvailable = active;
                onUpdate?.Invoke(device.asBase);
            }
        }
        /// <summary>
        /// Holds the sync lock, so it waits for any request in progress and no new request starts
        /// halfway through the reset. The queue is kept, and the next Link builds a new data client
        /// and polling because both are set to null here.
        /// </summary>
        public void SignOut()
        {
            onConsole?.Invoke("SignOut");
            lock (sync)
            {
                // A readAll already running sees this change and marks devices unavailable when it
                // finishes.
                session++;
                refreshToken = string.Empty;
                accessToken = string.Empty;
                // Clearing the cache makes the next readRooms fetch the homes list again.
                homes = null;
                isOnline = false;
                failures = 0;
                tokenLost = false;
                loginRejected = false;
                limitedUntil = DateTime.MinValue;
                poll?.Dispose();
                poll = null;
                SOLNOTECHttp client = http;
                http = null;
                try
                {
                    client?.Dispose();
                }
                catch (Exception ex)
                {
                    onException?.Invoke("SignOut", ex);
                }
            }
            // Called outside the sync lock; devices stay in the list but are marked unavailable.
            invalid(false);
        }
        /// <summary>
        /// Asks polling to read at once; with no polling running, for example after SignOut,
        /// nothing happens.
        /// </summary>
        public void Refresh()
        {
            onConsole?.Invoke("Refresh");
            poll?.PollNow();
        }
        /// <summary>
        /// Runs the command on the queue thread and always raises onUpdate for the device
        /// afterward, even when the command throws, so the shown state is refreshed after every
        /// attempt. The command is dropped with only a console note when no queue exists or it
        /// refuses the item.
        /// </summary>
        internal void enqueue(INetatmoDevice device, Action command)
        {
            onConsole?.Invoke("enqueue " + device.ID);
            PCQueue<Action> commands = queue;
            Action run = () =>
            {
                try
                {
                    command();
                }
                catch (Exception ex)
                {
                    onException?.Invoke("command", ex);
                }
                onUpdate?.Invoke(device.asBase);
            };
            if (commands == null || !commands.TryEnqueue(run))
            {
                onConsole?.Invoke("command dropped");
            }
        }
        /// <summary>
        /// Posts the pairs as a form through get and returns true on any parsed answer. Refusal
        /// goes to dead, a missing scope and other failures raise an error, and a usage limit, no
        /// answer or a lost sign-in return false without a message.
        /// </summary>
        internal bool send(string address, string[] pairs)
        {
            onConsole?.Invoke("send " + address + " " + string.Join(", ", pairs));
            NetatmoCall outcome;
            string message;
            if (get(address, SOLNOTECHttp.form(pairs), out outcome, out message) != null)
            {
                return true;
            }
            if (outcome == NetatmoCall.refused)
            {
                dead("Command " + address + " was refused (" + message + ").");
            }
            else if (outcome == NetatmoCall.scope)
            {
                onError?.Invoke("Netatmo gives no access to change the heating, sign in again with the scope " + cScopeEnergy + ".");
            }
            else if (outcome == NetatmoCall.failed)
            {
                onError?.Invoke("Command " + address + " failed: " + message);
            }
            return false;
        }
        /// <summary>
        /// Sets stopping first, so get, refresh, Link and readAll return early from now on. The
        /// timer and queue are disposed before the clients, and the clients are disposed under the
        /// sync lock, so a request in progress finishes before they are torn down.
        /// </summary>
        public override void Dispose()
        {
            onConsole?.Invoke("Dispose");
            stopping = true;
            poll?.Dispose();
            queue?.Dispose();
            poll = null;
            queue = null;
            lock (sync)
            {
                http?.Dispose();
                login?.Dispose();
                http = null;
                login = null;
            }
            lock (listLock)
            {
                list.Clear();
            }
        }
        /// <summary>
        /// The polling timeout handler; the result is not used because readAll already reports
        /// success or failure to polling through Succeeded, Failed and stale.
        /// </summary>
        void polled()
        {
            read();
        }
    }
}
