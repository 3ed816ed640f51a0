// Runs the box stand-in and, when a port is given, the licensing service stand-in, until stopped.
using System;
using System.Threading;

namespace AppleTvStandIn
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: AppleTv <box name> <box key file> <licence.json> [licence service port]");
                return 2;
            }
            new AppleTvBox(args[0], args[1], args[2]).Start();
            if (args.Length > 3)
            {
                new LicenceServer(int.Parse(args[3])).Start();
                Console.WriteLine("[licence] refusing every request on port {0}", args[3]);
            }
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
