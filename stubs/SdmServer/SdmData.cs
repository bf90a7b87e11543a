// Stand-in for the SDM server's store: the domain, device group tree, deployments and users of an
// XML data file, written as the model classes' own XmlWrite writes them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Welronix.Remote;
using Welronix.Remote.Deploy;
using Welronix.Remote.Device;
using Welronix.Remote.User;

namespace SdmServer
{
    /// <summary>A device group or device with, for a group, what it holds.</summary>
    public class TreeEntry
    {
        public DirectoryNode Node;
        public List<TreeEntry> Children = new List<TreeEntry>();
    }

    /// <summary>
    /// The data file: root element "sdm" holding one "domain", one root "group" (nested groups and
    /// devices), then "deployment" and "user" elements (users with their password hash).
    /// </summary>
    public class SdmData
    {
        public DomainInfo Domain;
        public TreeEntry Root;
        public readonly Dictionary<string, Device> Devices = new Dictionary<string, Device>();
        public readonly List<Deployment> Deployments = new List<Deployment>();
        public readonly List<User> Users = new List<User>();

        public SdmData(string file)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(file);
            foreach (XmlElement e in doc.DocumentElement.ChildNodes.OfType<XmlElement>())
            {
                switch (e.Name)
                {
                    case "domain": this.Domain = new DomainInfo(e); break;
                    case "group": this.Root = this.ReadTree(e); break;
                    case "deployment": this.Deployments.Add(new Deployment(e)); break;
                    case "user": this.Users.Add(new User(e)); break;
                    default: throw new FormatException("Unexpected element <" + e.Name + "> in " + file);
                }
            }
            if (this.Domain == null || this.Root == null)
            {
                throw new FormatException(file + " needs a <domain> and a root <group>");
            }
        }

        private TreeEntry ReadTree(XmlElement e)
        {
            TreeEntry entry = new TreeEntry();
            if (e.Name == DeviceGroup.XMLNODENAME)
            {
                entry.Node = new DeviceGroup(e);
                foreach (XmlElement child in e.ChildNodes.OfType<XmlElement>().Where(c => c.Name == DeviceGroup.XMLNODENAME || c.Name == Device.XMLNODENAME))
                {
                    entry.Children.Add(this.ReadTree(child));
                }
            }
            else
            {
                Device d = new Device(e);
                this.Devices.Add(d.NodeId, d);
                entry.Node = d;
            }
            return entry;
        }

        public int CountGroups(TreeEntry e)
        {
            return e.Node is DeviceGroup ? 1 + e.Children.Sum(c => this.CountGroups(c)) : 0;
        }

        public TreeEntry FindGroup(TreeEntry e, string id)
        {
            if (!(e.Node is DeviceGroup)) return null;
            if (e.Node.NodeId == id) return e;
            return e.Children.Select(c => this.FindGroup(c, id)).FirstOrDefault(g => g != null);
        }

        /// <summary>The user of the domain with this name, whose password is key; else null.</summary>
        public User Login(string domain, string name, string key)
        {
            User u = this.FindUser(domain, name, null);
            return u != null && key != null && u.CheckPassword(key) ? u : null;
        }

        public User FindUser(string domain, string name, string email)
        {
            return this.Users.FirstOrDefault(u => string.Equals(u.Domain, domain, StringComparison.OrdinalIgnoreCase)
                && (name != null ? string.Equals(u.NodeName, name, StringComparison.OrdinalIgnoreCase) : string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase)));
        }
    }
}
