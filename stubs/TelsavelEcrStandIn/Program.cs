// Stand-in for the TELSAVEL ECR: runs the device on a working folder until Enter is pressed.
using System;

namespace Telsavel.EcrStandIn
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 2 || !int.TryParse(args[1], out var port))
            {
                Console.Error.WriteLine("usage: TelsavelEcrStandIn.exe <working folder> <port number> [serial number]");
                return 2;
            }

            using (var ecr = new EcrStandIn(args[0], port, args.Length > 2 ? args[2] : EcrStandIn.DefaultSerialNumber) { Output = Console.Out })
            {
                ecr.Start();
                Console.WriteLine($"TELSAVEL ECR stand-in on {args[0]}, port {port}. Press Enter to stop.");
                Console.ReadLine();
            }
            return 0;
        }
    }
}
