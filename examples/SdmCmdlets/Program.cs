using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using Galnelor.ValneLix.Sdm.Integration;
using Galnelor.ValneLix.Sdm.Integration.CmdLets;
using Galnelor.ValneLix.Sdm.Integration.Models;
using Welronix.Remote.Deploy;
using Welronix.Remote.Device;
using Welronix.Remote.User;

namespace SdmCmdlets
{
    /// <summary>
    /// Does a PowerShell host's part for the SDM cmdlets: creates each cmdlet, sets its parameters
    /// from the command line, invokes it and prints what it writes.
    /// Usage: SdmCmdlets.exe -Server 127.0.0.1 -Port 11000 -UserName jdoe -Password secret -Domain acme
    ///                      [-DeviceId D1] [-DeploymentId X1] [-Name anna]
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var p = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                p[args[i].TrimStart('-')] = args[i + 1];
            }
            Func<string, string> arg = name => p.ContainsKey(name) ? p[name] : null;

            SdmConnector c = Run("Get-SDMConnection", new GetConnectionCmdlet { Domain = arg("Domain") }).Cast<SdmConnector>().Single();
            var open = new OpenConnectionCmdlet { SdmConnector = c, Server = arg("Server"), UserName = arg("UserName"), Password = arg("Password") };
            if (arg("Port") != null) open.Port = int.Parse(arg("Port"));
            if (Run("Open-SDMConnection", open) == null) return 1;
            Console.WriteLine("  {0}@{1} on {2}:{3}, logged in: {4}", c.UserName, c.Domain, c.Server, c.Port, c.Connection.IsLoggedIn());
            try
            {
                Print(Run("Get-DeviceList", new GetDeviceListCmdlet { SdmConnector = c }));
                Print(Run("Get-GroupTree", new GetGroupTreeCmdlet { SdmConnector = c }));
                Print(Run("Get-DeploymentList", new GetDeploymentListCmdlet { SdmConnector = c }));
                if (arg("DeviceId") != null) Print(Run("Get-Device", new GetDeviceCmdlet { SdmConnector = c, DeviceId = arg("DeviceId") }));
                if (arg("DeploymentId") != null) Print(Run("Get-Deployment", new GetDeploymentCmdlet { SdmConnector = c, DeploymentId = arg("DeploymentId") }));
                if (arg("Name") != null) Print(Run("Get-UserByName", new GetUserByNameCmdlet { SdmConnector = c, Name = arg("Name") }));
            }
            finally
            {
                c.Disconnect();
            }
            return 0;
        }

        /// <summary>Invokes the cmdlet; an error it throws is printed and gives null.</summary>
        private static List<object> Run(string name, Cmdlet cmdlet)
        {
            Console.WriteLine("> " + name);
            try
            {
                return cmdlet.Invoke<object>().ToList();
            }
            catch (Exception e)
            {
                Console.WriteLine("  error: " + e.Message);
                return null;
            }
        }

        private static void Print(List<object> output)
        {
            foreach (object o in output ?? new List<object>())
            {
                Print(o as IEnumerable<object> ?? new[] { o }, "  ");
            }
        }

        private static void Print(IEnumerable<object> items, string indent)
        {
            foreach (object o in items)
            {
                Device d = o as Device;
                Deployment x = o as Deployment;
                User u = o as User;
                OuTreeNode g = o as OuTreeNode;
                if (d != null)
                    Console.WriteLine("{0}device {1} \"{2}\": {3} {4}, IMEI {5}, serial {6}, user {7}, {8}", indent, d.NodeId, d.NodeName, d.Platform, d.OsVersion, d.Imei, d.Serial, d.User, d.Connectivity);
                else if (x != null)
                    Console.WriteLine("{0}deployment {1} \"{2}\": {3}, {4}, category {5}, {6} targets", indent, x.NodeId, x.NodeName, x.Status, x.Priority, x.Category, x.TargetList.Count);
                else if (u != null)
                    Console.WriteLine("{0}user {1} {2}@{3} \"{4}\" <{5}> {6}, devices {7}", indent, u.NodeId, u.NodeName, u.Domain, u.Displayname, u.Email, u.Status, string.Join(",", u.Devices));
                else if (g != null)
                {
                    Console.WriteLine("{0}group {1} \"{2}\"", indent, g.Id, g.Name);
                    Print(g.Children, indent + "  ");
                }
                else
                    Console.WriteLine(indent + (o ?? "(null)"));
            }
        }
    }
}
