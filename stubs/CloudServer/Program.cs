// Stand-in for the BrilaVo cloud service, which can't be had here. Starts the server on this machine:
// CloudServer.exe [base address, default http://localhost:8765/] [review time in seconds, default 60]
using System;
using System.Threading;

namespace CloudServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var prefix = args.Length > 0 ? args[0] : "http://localhost:8765/";
            var reviewSeconds = args.Length > 1 ? int.Parse(args[1]) : 60;
            new CloudServer(prefix, TimeSpan.FromSeconds(reviewSeconds)).Start();
            Console.WriteLine("Stand-in cloud service listening at " + prefix + ", review time " + reviewSeconds + " s");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
