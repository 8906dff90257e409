// Updates an instrument's firmware, or changes its LAN settings, through Keysight.FWUpdate.
//   dotnet run --project example -- <address> <package.upd|package.xs> [admin password]
//   dotnet run --project example -- <address> --lan <dhcp> <ip> <gateway> <mask> <dns>
using System;
using Keysight.FWUpdate;

// Runs one of two jobs against the instrument at args[0]. With --lan it connects, prints the
// current LAN settings, then sends five new values and checks them. Otherwise it loads the package
// in args[1], connects, and prints how the package compares with the instrument. If the instrument
// is locked, it unlocks it with args[2], then runs the update and prints progress. The package is
// loaded before ConnectInstrument, which checks the instrument against it. Exit code 2 means bad
// arguments, 1 means any exception (its message is printed), and 0 means success.
if (args.Length < 2 || (args[1] == "--lan" && args.Length != 7))
{
    // Reached with fewer than two arguments, or with --lan and other than seven in all: address,
    // --lan and five values.
    Console.Error.WriteLine("usage: <address> <package.upd|package.xs> [admin password]");
    Console.Error.WriteLine("       <address> --lan <dhcp> <ip> <gateway> <mask> <dns>");
    return 2;
}

try
{
    var update = new FWUpdate();
    string address = args[0];
    if (args[1] == "--lan")
    {
        update.Connect(address);
        InstrumentInfo info = update.InstrumentInfo;
        Console.WriteLine("Instrument: {0}", info);
        Console.WriteLine("DHCP {0}, IP {1}, gateway {2}, mask {3}, DNS {4}, MAC {5}", info.DHCP, info.IpAddress, info.Gateway, info.SubnetMask, info.DNS, info.MacAddress);
        // A failed send comes back as false; throwing turns it into exit code 1 through the catch
        // below.
        if (!update.ChangeLANSettings(args[2], args[3], args[4], args[5], args[6]))
        {
            throw new Exception("The new LAN settings could not be sent.");
        }
        // A failed check is only printed, so the exit code stays 0.
        bool verified = update.VerifyChangedLANSettings(args[2], args[3], args[4], args[5], args[6]);
        Console.WriteLine(verified ? "The new LAN settings were verified." : "The new LAN settings could not be verified.");
        return 0;
    }

    Console.WriteLine("Supported instruments: {0}", string.Join(", ", update.GetSupportedInstruments()));
    Console.WriteLine("VISA installed: {0}", update.IsVisaInstalled);

    update.LoadFirmwarePackage(args[1]);
    Console.WriteLine("Package for: {0}", string.Join(", ", update.FirmwareFile.SupportedModels));
    Console.WriteLine("Package revision: {0}", update.FirmwareFile.FirmwareRevision);
    Console.WriteLine("Description: {0}", update.FirmwareFile.Description);

    update.ConnectInstrument(address);
    Console.WriteLine("Instrument: {0}, revision {1}", update.InstrumentInfo, update.InstrumentInfo.FirmwareRevision);
    Console.WriteLine("Package compared with instrument: {0}", update.FirmwareCompareStatus);
    Console.WriteLine("Recovery image: {0}, locked: {1}", update.IsRecoveryImage, update.IsInstrumentLocked);
    if (update.IsInstrumentLocked)
    {
        // Stops here before DoUpdate, which refuses a locked instrument.
        if (args.Length < 3) { throw new Exception("The instrument is locked: give its admin password."); }
        update.UnlockInstrument(args[2]);
    }

    // Must be set before DoUpdate to see its messages. A negative percent prints the status alone;
    // otherwise status "Copying... " with 40 prints "Copying... 40%".
    update.SetStatusDelegate((status, percent, ip) => Console.WriteLine(percent < 0 ? status.TrimEnd() : string.Format("{0} {1}%", status.TrimEnd(), percent)));
    update.DoUpdate();
    Console.WriteLine("Update finished.");
    return 0;
}
catch (Exception ex)
{
    Console.Error.WriteLine(ex.Message);
    return 1;
}
