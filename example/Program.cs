// Does the host's part, and no more: points the extension's fill-ins file at the Netatmo address
// it is given, creates the extension as the host does, hands it the configuration values for
// ValidateProperties and ApplyProperties, waits for the sign-in in the background (a minute at
// most, or --wait seconds), hands them on for SaveProperties, prints the errors and what the extension shows, and
// disposes it.
//
//   dotnet run --project example -- <netatmo url> <client id> <client secret> <refresh token|-> <station|-> [--key <licence key>] [--wait <seconds>] [--debug]
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using SOLNOTEC.SDK.Netatmo.Weather;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using static Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController;

static class Program
{
    static int Main(string[] args)
    {
        if (args.FirstOrDefault() == "client")
            return Client.run(args);

        if (args.FirstOrDefault() == "list")
            return List.run(args);

        if (args.Length < 5)
        {
            Console.Error.WriteLine("usage: example <netatmo url> <client id> <client secret> <refresh token|-> <station|-> [--key <licence key>] [--wait <seconds>] [--debug]");
            return 2;
        }

        string key = args.SkipWhile(a => a != "--key").Skip(1).FirstOrDefault();
        int wait = int.Parse(args.SkipWhile(a => a != "--wait").Skip(1).FirstOrDefault() ?? "60");
        string library = Path.GetDirectoryName(typeof(Extension).Assembly.Location);
        File.WriteAllText(Path.Combine(library, SOLNOTEC.Support.SOLNOTECText.cs(428)), SOLNOTEC.Support.SOLNOTECText.cs(398) + ": " + args[0] + "\n");

        var resources = new DriverImplementationResources();
        resources.InitLogger.DebugEnabled = args.Contains("--debug");

        using var extension = new Extension(new DriverControllerCreationArgs(), resources);
        var controller = extension.ConfigurationController;
        var items = controller.Args.Definition.Items;

        Console.WriteLine("Fields: " + string.Join(", ", items.Select(i => i.Label)));

        // The four fields of the extension, in the order it shows them, then its licence key field.
        var values = new Dictionary<string, DriverEntityValue?>();
        for (int i = 0; i < 4; i++)
            values[items[i].Id] = new DriverEntityValue(args[i + 1] == "-" ? string.Empty : args[i + 1]);
        if (key != null && items.Count > 4)
            values[items[4].Id] = new DriverEntityValue(key);

        int host = Environment.CurrentManagedThreadId;
        using var shown = new ManualResetEventSlim(false);
        extension.DefinitionChanged += (sender, e) => { if (Environment.CurrentManagedThreadId != host) shown.Set(); };

        print("Validate", controller.ApplyConfigurationItemValues(ApplyConfigurationAction.ValidateProperties, string.Empty, values));
        print("Apply", controller.ApplyConfigurationItemValues(ApplyConfigurationAction.ApplyProperties, string.Empty, values));

        Console.WriteLine(shown.Wait(TimeSpan.FromSeconds(wait)) ? "Signed in." : "Nothing new shown within " + wait + " s.");

        print("Save", controller.ApplyConfigurationItemValues(ApplyConfigurationAction.SaveProperties, string.Empty, values));

        Console.WriteLine("Shown:");
        foreach (var property in extension.Properties.OrderBy(p => p.Key))
            Console.WriteLine("  " + property.Key + ": " + property.Value);

        return 0;
    }

    static void print(string step, ConfigurationItemErrors errors)
    {
        Console.WriteLine(step + ": " + (errors.Count == 0 ? "no errors" : string.Join("; ", errors.Select(e => e.Key + " = " + e.Value))));
    }
}
