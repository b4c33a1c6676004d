// Stand-in for an Android TV: the console program around TvStandIn. Not the TV's code.
using System;
using SOLNOTEC.Devices;

namespace AndroidTVStandIn
{
    public static class Program
    {
        // Args: [pairPort] [remotePort]. Stdin lines: power on, power off, app <package>, quit.
        public static int Main(string[] args)
        {
            int pairPort = args.Length > 0 ? int.Parse(args[0]) : SOLNOTECAndroidTV.cPairPort;
            int remotePort = args.Length > 1 ? int.Parse(args[1]) : SOLNOTECAndroidTV.cPort;
            using (var tv = new TvStandIn(pairPort, remotePort))
            {
                tv.onLine = Console.WriteLine;
                tv.Start();
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    line = line.Trim();
                    if (line == "quit") break;
                    if (line == "power on") tv.setPower(true);
                    else if (line == "power off") tv.setPower(false);
                    else if (line.StartsWith("app ")) tv.setApp(line.Substring(4).Trim());
                    else if (line.Length > 0) Console.WriteLine("commands: power on | power off | app <package> | quit");
                }
            }
            return 0;
        }
    }
}
