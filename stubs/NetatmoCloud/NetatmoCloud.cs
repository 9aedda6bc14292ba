// Stand-in for the Netatmo cloud: not Netatmo, a small HTTP server on a loopback address that
// serves one account read from a JSON file, in the shapes that the extension's client reads.
//
//   dotnet run --project stubs/NetatmoCloud -- 127.0.0.1 8080 stubs/NetatmoCloud/account.json
//
// The account file holds the app's client_id and client_secret, the refresh_tokens it accepts,
// expires_in for new access tokens, stations, homecoaches, homes (as homesdata lists them) and
// homestatus (home id -> { rooms, modules }); "errors" may map an endpoint to the Netatmo error
// code it answers (26 usage limit, 13 missing scope) or to the HTTP status 429.
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web;

namespace NetatmoCloud
{
    /// <summary>
    /// Serves one account, held as JSON, over HTTP: a background thread takes each request, the
    /// token path trades a listed refresh token for a new pair, and the other paths check the
    /// bearer token and any error set for the path before reading or changing the account, all
    /// under a lock on the account. Unlike the Netatmo cloud, it listens on a loopback address
    /// only.
    /// </summary>
    public class NetatmoCloud : IDisposable
    {
        /// <summary>The account served; changes to it show in later answers.</summary>
        public readonly JObject account;

        /// <summary>Requests answered, by path.</summary>
        public readonly ConcurrentDictionary<string, int> hits = new ConcurrentDictionary<string, int>();

        private readonly Dictionary<string, DateTime> access = new Dictionary<string, DateTime>();
        private readonly HttpListener listener = new HttpListener();

        public NetatmoCloud(JObject account)
        {
            this.account = account;
        }

        public string url { get; private set; }

        public static void Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("usage: NetatmoCloud <loopback address> <port> <account.json>");
                Environment.Exit(2);
            }

            using (var cloud = new NetatmoCloud(JObject.Parse(File.ReadAllText(args[2]))))
            {
                cloud.Start(args[0], int.Parse(args[1]));
                Console.WriteLine("Netatmo stand-in listening on " + cloud.url);
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public static int freePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Start(string host, int port)
        {
            if (!IPAddress.TryParse(host, out IPAddress address) || !IPAddress.IsLoopback(address))
                throw new ArgumentException("The stand-in listens on a loopback address only: " + host);

            url = string.Format("http://{0}:{1}/", host, port);
            listener.Prefixes.Add(url);
            listener.Start();
            new Thread(serve) { IsBackground = true, Name = "Netatmo stand-in" }.Start();
        }

        public void Dispose()
            => listener.Close();

        private void serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }

                try { answer(context); }
                catch (Exception ex) { reply(context.Response, 500, new JObject { ["error"] = ex.Message }); }
            }
        }

        private void answer(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath.Trim('/');
            NameValueCollection query = HttpUtility.ParseQueryString(context.Request.Url.Query);
            NameValueCollection form = HttpUtility.ParseQueryString(new StreamReader(context.Request.InputStream).ReadToEnd());
            HttpListenerResponse response = context.Response;

            hits.AddOrUpdate(path, 1, (key, count) => count + 1);

            lock (account)
            {
                if (path == "oauth2/token")
                {
                    token(response, form);
                    return;
                }

                string bearer = (context.Request.Headers["Authorization"] ?? string.Empty).Replace("Bearer ", string.Empty);

                if (!access.TryGetValue(bearer, out DateTime until))
                {
                    error(response, 403, 2, "Invalid access token");
                    return;
                }

                if (DateTime.UtcNow >= until)
                {
                    error(response, 403, 3, "Access token expired");
                    return;
                }

                int code = (int?)account["errors"]?[path] ?? 0;

                if (code == 429)
                    reply(response, 429, new JObject { ["error"] = "Too many requests" });
                else if (code == 26)
                    error(response, 403, 26, "User usage reached");
                else if (code == 13)
                    error(response, 403, 13, "Application does not have the good scope rights");
                else
                    data(response, path, query, form);
            }
        }

        private void token(HttpListenerResponse response, NameValueCollection form)
        {
            if (form["client_id"] != (string)account["client_id"] || form["client_secret"] != (string)account["client_secret"])
            {
                reply(response, 400, new JObject { ["error"] = "invalid_client" });
                return;
            }

            var tokens = (JArray)account["refresh_tokens"];
            JToken known = tokens.FirstOrDefault(t => (string)t == form["refresh_token"]);

            // Only the refresh_token grant is taken; the Netatmo cloud also takes the
            // authorization_code grant, so here every sign-in has to start from a refresh token
            // listed in the account file.
            if (form["grant_type"] != "refresh_token" || known == null)
            {
                reply(response, 400, new JObject { ["error"] = "invalid_grant" });
                return;
            }

            string next = Guid.NewGuid().ToString("N");
            string bearer = Guid.NewGuid().ToString("N");
            int seconds = (int?)account["expires_in"] ?? 10800;

            known.Replace(next);
            access[bearer] = DateTime.UtcNow.AddSeconds(seconds);

            reply(response, 200, new JObject { ["access_token"] = bearer, ["refresh_token"] = next, ["expires_in"] = seconds, ["scope"] = new JArray("read_station", "read_homecoach", "read_thermostat", "write_thermostat") });
        }

        private void data(HttpListenerResponse response, string path, NameValueCollection query, NameValueCollection form)
        {
            switch (path)
            {
                case "api/getstationsdata":
                    ok(response, new JObject { ["devices"] = account["stations"] ?? new JArray() });
                    return;

                case "api/gethomecoachsdata":
                    ok(response, new JObject { ["devices"] = account["homecoaches"] ?? new JArray() });
                    return;

                case "api/homesdata":
                    ok(response, new JObject { ["homes"] = account["homes"] ?? new JArray() });
                    return;

                case "api/homestatus":
                    if (status(query["home_id"]) is JObject home)
                        ok(response, new JObject { ["home"] = new JObject { ["id"] = query["home_id"], ["rooms"] = home["rooms"], ["modules"] = home["modules"] } });
                    else
                        error(response, 400, 21, "Invalid home_id");
                    return;

                case "api/setroomthermpoint":
                    JObject room = (status(form["home_id"])?["rooms"] as JArray)?.OfType<JObject>().FirstOrDefault(r => (string)r["id"] == form["room_id"]);
                    if (room == null || form["mode"] == null)
                    {
                        error(response, 400, 21, "Invalid room_id or mode");
                        return;
                    }
                    setpoint(room, form);
                    ok(response, null);
                    return;

                case "api/setthermmode":
                    JArray rooms = status(form["home_id"])?["rooms"] as JArray;
                    if (rooms == null || form["mode"] == null)
                    {
                        error(response, 400, 21, "Invalid home_id or mode");
                        return;
                    }
                    foreach (JObject each in rooms.OfType<JObject>())
                        setpoint(each, form);
                    ok(response, null);
                    return;
            }

            error(response, 404, 404, "Unknown endpoint " + path);
        }

        private JObject status(string homeId)
            => homeId == null ? null : account["homestatus"]?[homeId] as JObject;

        private static void setpoint(JObject room, NameValueCollection form)
        {
            room["therm_setpoint_mode"] = form["mode"];

            if (form["temp"] != null)
                room["therm_setpoint_temperature"] = double.Parse(form["temp"], System.Globalization.CultureInfo.InvariantCulture);
        }

        private static void ok(HttpListenerResponse response, JObject body)
        {
            var answer = new JObject { ["status"] = "ok", ["time_server"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds() };
            if (body != null)
                answer["body"] = body;
            reply(response, 200, answer);
        }

        private static void error(HttpListenerResponse response, int status, int code, string message)
            => reply(response, status, new JObject { ["error"] = new JObject { ["code"] = code, ["message"] = message } });

        private static void reply(HttpListenerResponse response, int status, JObject json)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(json.ToString(Newtonsoft.Json.Formatting.None));
            response.StatusCode = status;
            response.ContentType = "application/json";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }
    }
}
