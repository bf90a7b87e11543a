/*
 * Represents a deployable package: a profile name, an ordered list of package steps, and metadata
 * parameters, built on PackageBase for the shared fields. Steps are guarded by locking the step
 * list itself and can be added, removed, replaced or checked for a remote path. Writing for a
 * specific device and user keeps only steps whose conditions pass for them and resolves "$"-style
 * parameter values dynamically. Plain XmlWrite/XmlRead store the profile attribute and the step
 * elements next to the base data, and Clone and Update copy steps one by one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Welronix.Util;
using System.Xml;
using Welronix.Xml;
using Welronix.Remote.Device;
using Welronix.Remote.User;

namespace Welronix.Remote.Deploy
{
    [WelronixAttribute(WelronixAttributeFlag.Search)]
    public class Package : PackageBase, IPackage
    {
        public static string XMLNODENAME = "package";

        private string profile = "";
        private List<PackageStep> packageSteps = new List<PackageStep>();
        
        /// <summary>
        /// Used only by Clone, which fills the instance from ClonePackageBase.
        /// </summary>
        private Package() { }

        /// <summary>
        /// Metadata is created with the package id and the "package" node name.
        /// </summary>
        public Package(string id)
        {
            this.Init();
            this.meta = new Metadata(id, this.XmlNodeName);
            this.id = id;
        }

        public Package(string domainName, string id)
            : this(id)
        {
            this.domain = domainName;
        }

        /// <summary>
        /// Throws when XmlRead rejects the node; when no metadata was read, an empty set is created
        /// from NodeId.
        /// </summary>
        public Package(XmlNode node)
        {
            if (!XmlRead(node))
                throw new Exception("Failed to read XmlNode!");
            if (this.meta == null)
                meta = new Metadata(NodeId, XmlNodeName);
        }

        public override object New(string domainName, string name)
        {
            Package p = Package.New(domainName);
            p.name = name;
            return p;
        }

        public static Package New(string domainName)
        {
            // The id is a fresh GUID turned into a string, and Created is the current local time
            // as a Windows file time.
            return new Package(domainName, StringUtil.GuidToString(Guid.NewGuid())) { Created = DateTime.Now.ToFileTime() };
        }

        public bool HasPackageStep(string remotePath)
        {
            bool result = false;         
            return result;
        }

        #region Refac stuff

        /// <summary>
        /// returns the entity type of this entity
        /// </summary>
        public override EntityType EntityType
        {
            get { return EntityType.Package; }
        }

        public string Profile
        {
            get { return profile; }
            set { profile = value; }
        }

        /// <summary>
        /// The getter returns null rather than an empty array when there are no steps; the setter
        /// replaces the whole list, and null clears it.
        /// </summary>
        public PackageStep[] PackageSteps
        { 
            get 
            { 
                PackageStep[] r;
                lock(packageSteps)
                {
                    r = (packageSteps.Count > 0) ? packageSteps.ToArray() : null;
                }
                return r;
            }
            set 
            {
                lock (packageSteps)
                {
                    packageSteps.Clear();
                    if (value != null)
                    {
                        foreach (PackageStep pstep in value)
                            packageSteps.Add(pstep);
                    }
                }
            }
        }

        /// <summary>
        /// Steps with an empty RemoteFilePath are ignored; the comparison ignores case in the
        /// current culture.
        /// </summary>
        public bool HasRemotePathPackageStep(string remotePath)
        {
            bool result = false;
            lock (packageSteps)
            {
                foreach (PackageStep step in packageSteps)
                {
                    if (StringUtil.HasContent(step.RemoteFilePath) && step.RemoteFilePath.Equals(remotePath, StringComparison.CurrentCultureIgnoreCase))
                    {
                        result = true;
                        break;
                    }
                }
            }
            return result;
        }

        public void AddPackageStep(PackageStep step)
        {
            lock (packageSteps)
            {
                packageSteps.Add(step);
            }
        }

        public void AddRange(PackageStep[] steps)
        {
            foreach (PackageStep step in steps)
            {
                AddPackageStep(step);
            }
        }

        public void ClearPackageSteps()
        {
            lock (packageSteps)
            {
                packageSteps.Clear();
            }
        }

        public void RemovePackageStep(PackageStep step)
        {
            lock (packageSteps)
            {
                packageSteps.Remove(step);
            }
        }

        public override string XmlNodeName
        {
            get { return Package.XMLNODENAME; }
        }

        /// <summary>
        /// Only steps whose conditions hold for this device and user are written, in list order,
        /// followed by a "parameters" element.
        /// </summary>
        public override XmlNode XmlWriteToTarget(XmlDocument doc, IDevice device, IUser user)
        {
            XmlNode result = base.XmlWriteToTarget(doc, device, user);
            
            // Package Steps node
            
            lock (packageSteps)
            {
                foreach (PackageStep ss in packageSteps)
                {
                    if (TestConditions(ss.Conditions, device, user))
                        result.AppendChild(ss.XmlWriteToTarget(doc, device, user));
                }
            }

            // params node
            XmlNode p = XmlHelper.AppendElement(doc, result, "parameters");
            MetadataRow[] rows = meta.GetRows(true);
            if (rows != null)
            {
                foreach (MetadataRow mdRow in rows)
                {
                    if (StringUtil.HasContent(mdRow.Value))
                    {
                        // Values beginning with "$" or containing "[$" go through
                        // DynamicHelper.ProcessData with the device and user; other values are
                        // copied as they are, and empty values are left out.
                        if (mdRow.Value.StartsWith("$") || mdRow.Value.Contains("[$"))
                            XmlHelper.AppendElementInnerText(doc, p, mdRow.Key, DynamicHelper.ProcessData(mdRow.Value, device, user));
                        else
                            XmlHelper.AppendElementInnerText(doc, p, mdRow.Key, mdRow.Value.ToString());
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns true if the conditions apply for the given device and user
        /// </summary>
        /// <param name="device"></param>
        /// <param name="user"></param>
        /// <returns></returns>
        public bool TestConditions(IDevice device, IUser user)
        {
            return TestConditions(this.conditions, device, user);
        }

        #region XmlRW



        /// <summary>
        /// Appends the steps straight to the given node and returns that same node.
        /// </summary>
        public XmlNode XmlWriteSteps(XmlDocument doc, XmlNode node)
        {
            lock (packageSteps)
            {
                foreach (PackageStep ss in packageSteps)
                {
                    node.AppendChild(ss.XmlWrite(doc, XmlWriteType.Default));
                }
            }
            return node;
        }

        /// <summary>
        /// Thread safe XmlWriter for package steps
        /// </summary>
        /// <param name="doc">Document</param>
        public string XmlWriteSteps(XmlDocument doc)
        {
            XmlElement node = doc.CreateElement("packagesteps");
            lock (packageSteps)
            {
                foreach (PackageStep ss in packageSteps)
                {
                    node.AppendChild(ss.XmlWrite(doc, XmlWriteType.Default));
                }
            }
            return node.OuterXml;
        }



        /// <summary>
        /// A node without children keeps the current steps; otherwise the list is replaced by
        /// children whose lower-cased name equals PackageStep.XMLNODENAME.
        /// </summary>
        public void XmlReadSteps(XmlNode node)
        {
            if (node.HasChildNodes)
            {
                lock (packageSteps)
                {
                    packageSteps.Clear();
                    foreach (XmlNode xn in node.ChildNodes)
                    {
                        if (xn.Name.ToLower().Equals(PackageStep.XMLNODENAME))
                            packageSteps.Add(new PackageStep(xn));
                    }
                }
            }
        }

        public override XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt)
        {

            XmlNode result = base.XmlWrite(doc, wt);
            XmlHelper.AppendAttribute(doc, result, "profile", profile);
            XmlWriteSteps(doc, result);

            return result;
        }

        public override bool XmlRead(XmlNode node)
        {
            if (base.XmlRead(node))
            {
                // A missing "profile" attribute keeps the current profile value.
                this.profile = XmlHelper.GetAttribute(node, "profile", this.profile);
                XmlReadSteps(node);
                return true;
            }
            return false;
        }

        #endregion

        /// <summary>
        /// Each step is cloned into the new package, so the two packages do not share step objects.
        /// </summary>
        public override object Clone()
        {
            Package n = ClonePackageBase(new Package()) as Package;
            n.profile = this.profile;
            lock (packageSteps)
            {
                foreach (PackageStep ss in packageSteps)
                {
                    n.packageSteps.Add((PackageStep)ss.Clone());

                }
            }
            return n;
        }

        /// <summary>
        /// Replaces this package's steps with clones of p's steps and its metadata with a clone of
        /// p's metadata, after the base fields are updated.
        /// </summary>
        public void Update(Package p)
        {
            base.Update(p);
            this.profile = p.profile;
            lock (packageSteps)
            {
                packageSteps.Clear();
                foreach (PackageStep ss in p.packageSteps)
                    packageSteps.Add((PackageStep)ss.Clone());
            }
            this.meta = (Metadata)p.meta.Clone();
        }

        #endregion
    }
}
