using System;
using System.Threading;

namespace StandIn
{
    /// <summary>
    /// Runs the stand-in until it is stopped. Usage: StandIn PORT CRL-FILE
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            using (new StandInServer(int.Parse(args[0]), args[1]))
            {
                Console.WriteLine("Stand-in TSA and CRL server on http://127.0.0.1:" + args[0] + "/");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
