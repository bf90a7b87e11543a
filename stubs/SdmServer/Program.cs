// Stand-in for the SDM server: serves the data file on 127.0.0.1:PORT until stopped.
using System;
using System.Threading;

namespace SdmServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: SdmServer.exe DATAFILE PORT");
                return 2;
            }
            SdmData data = new SdmData(args[0]);
            SdmListener listener = new SdmListener(data, int.Parse(args[1]));
            Console.WriteLine("SdmServer on 127.0.0.1:{0}, domain {1}: {2} devices in {3} groups, {4} deployments, {5} users",
                listener.Port, data.Domain.Name, data.Devices.Count, data.CountGroups(data.Root), data.Deployments.Count, data.Users.Count);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
