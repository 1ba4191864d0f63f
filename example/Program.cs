// Reads a device's version over HTTP and prints what the library makes of it.
// dotnet run --project example -- 127.0.0.1 [update]
using System;
using jallano;
using jallano.Devices;
using FlexVersion = jallano.FlexHttpModels.Version;

string address = args.Length > 0 ? args[0] : "127.0.0.1";
FlexVersion version = new FlexVersion().Get<FlexVersion>(address);

// A model containing "Flex" gives a Flex, then one starting with "GC" gives a GC100, and anything
// else falls through to iTach; so "iTachFlexWifi" is a Flex and "iTachIP2IR" is an iTach.
Device device = version.Model.Contains("Flex") ? new Flex() : version.Model.StartsWith("GC") ? new GC100() : new iTach();
device.Address = address;
device.Make = version.Make;
device.Model = version.Model;
// Setting Version makes the device split the text into the parts that the checks printed below
// read.
device.Version = version.FirmwareVersion;

Console.WriteLine("{0} {1} ({2}), firmware {3}", device.Make, device.Model, device.GetType().Name, device.Version);
Console.WriteLine("Wi-Fi: {0}, IR: {1}, PoE option: {2}", device.IsWifi(), device.IsIRDevice(), device.HasPOEOption());
Console.WriteLine("can upgrade: {0}, needs upgrade: {1}", device.CanUpgrade(), device.NeedsUpgrade());

if (args.Length > 1 && args[1] == "update")
{
    new FirmwareUpdater(device).Update();
    Console.WriteLine("updating from the catalogue at FIRMWARE_CSV_LOCATION; press Enter when the device has its pages");
    // Reading a line keeps the program running until the user presses Enter.
    Console.ReadLine();
}
