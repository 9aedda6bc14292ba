// Runs the Netatmo client (src/Devices) on its own against a Netatmo address, as the extension's
// SDK would, and prints what it reports:
//
//   dotnet run --project example -- client <netatmo url> <client id> <client secret> <refresh token> [<room id> <command> [<temperature>]]
//
// command: a mode ("Cool Off", "Heat"), a smart mode ("Schedule", "Manual", "Boost", "Away",
// "Frost Guard"), "heat" or "auto" with a temperature, or "sync".
using SOLNOTEC.Devices;
using System;
using System.Globalization;
using System.Linq;
using System.Threading;

static class Client
{
    public static int run(string[] args)
    {
        if (args.Length < 5)
        {
            Console.Error.WriteLine("usage: example client <netatmo url> <client id> <client secret> <refresh token> [<room id> <command> [<temperature>]]");
            return 2;
        }

        using var netatmo = new SOLNOTECNetatmo { apiUrl = args[1], readStations = true, readHomeCoaches = true, readEnergy = true };
        using var updated = new AutoResetEvent(false);

        netatmo.onError = error => Console.WriteLine("error: " + error);
        netatmo.onInvalidToken = () => Console.WriteLine("signed out: the refresh token is no longer accepted");
        netatmo.onRefreshToken = token => Console.WriteLine("refresh token now: " + token);
        netatmo.onAdd = device => Console.WriteLine("added: " + device);
        netatmo.onUpdate = device => { Console.WriteLine("updated: " + device); updated.Set(); };

        Console.WriteLine("checkLogin: " + (netatmo.checkLogin(args[2], args[3])?.ToString() ?? "no answer"));

        netatmo.clientId = args[2];
        netatmo.clientSecret = args[3];
        netatmo.refreshToken = args[4];
        Console.WriteLine("Link: " + netatmo.Link());

        if (args.Length >= 7 && netatmo.devices.FirstOrDefault(d => d.ID == args[5]) is NetatmoRoom room)
        {
            double temp = args.Length > 7 ? double.Parse(args[7], CultureInfo.InvariantCulture) : 0;
            Action command = args[6] switch
            {
                "Cool Off" or "Heat" => () => room.sendModeCommand(args[6]),
                "heat" => () => room.setHeatTemp(temp),
                "auto" => () => room.setAutoTemp(temp),
                "sync" => room.sync,
                _ => () => room.sendSmartCommand(args[6])
            };

            command();
            Console.WriteLine(updated.WaitOne(TimeSpan.FromSeconds(30)) ? "room now: " + room : "no answer within 30 s");
        }

        netatmo.SignOut();
        Console.WriteLine("after SignOut, available: " + string.Join(", ", netatmo.devices.Select(d => d.ID + "=" + d.asBase.isAvailable)));
        return 0;
    }
}
