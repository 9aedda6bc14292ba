// The interlocked button list (src/SDK/Device) with an extension as its owner, as README shows it:
//
//   dotnet run --project example -- list [--debug]
using Crestron.DeviceDrivers.SDK;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Netatmo.Weather;
using System;
using System.Linq;

static class List
{
    public static int run(string[] args)
    {
        var resources = new DriverImplementationResources();
        resources.InitLogger.DebugEnabled = args.Contains("--debug");
        using var owner = new Extension(new DriverControllerCreationArgs(), resources);

        var list = new CPLLCSDKDeviceListInterlock(owner, new SOLNOTECListButtonsDevice { Name = "Blinds" }, "mode", 3);
        Console.WriteLine("Current: '" + list.Current + "'");
        list.setMode("Open");
        Console.WriteLine("Current: '" + list.Current + "'");
        return 0;
    }
}
