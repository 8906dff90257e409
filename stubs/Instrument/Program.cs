// Stand-in for an RP7978A/RP7979A instrument, not the device: starts the SCPI (5025) and FTP (21)
// servers of InstrumentStandIn with the options given, prints each SCPI line it receives and runs
// until it is stopped. Port 21 needs root on Linux.
using System;
using System.Threading;
using StandIn;

var standIn = new InstrumentStandIn { Log = line => Console.WriteLine("SCPI> " + line) };
for (int i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--model": standIn.Model = args[++i]; break;
        case "--revision": standIn.Revision = args[++i]; break;
        case "--password": standIn.AdminPassword = args[++i]; break;
        case "--free": standIn.FreeSpace = long.Parse(args[++i]); break;
        case "--output-on": standIn.OutputOn = true; break;
        case "--recovery": standIn.RecoveryImage = true; break;
        default:
            Console.Error.WriteLine("usage: Instrument [--model M] [--revision R] [--password P] [--free BYTES] [--output-on] [--recovery]");
            return 2;
    }
}
standIn.Start();
Console.WriteLine("{0} stand-in, revision {1}: SCPI on port 5025, FTP on port 21. Ctrl+C ends it.", standIn.Model, standIn.Revision);
Thread.Sleep(Timeout.Infinite);
return 0;
