/*
 * Summarizes how one deployment stands on one target: its id, name, a file-time stamp, an overall
 * DeployStatus with text, and separate lists of per-package and per-policy status entries. Create
 * builds one by joining a DeploymentTarget's per-source status with the Deployment's source list.
 * XmlRead reads the attribute-based form that XmlWrite produces, and XmlReadFromDeviceInfo reads
 * the element-based form a device sends. Update merges a newer summary into an existing one by
 * matching entry ids. When no overall status is known, GetDeploymentStatus derives it from the
 * entries.
 */
using System;
using System.Collections.Generic;
using Welronix.Xml;
using System.Xml;
using Welronix.Remote.Device;
using Welronix.Util;
using Welronix.Remote.User;
using Welronix.Remote;

namespace Welronix.Remote.Deploy
{
    /// <summary>
    /// A class that provides a summary of a deployment.
    /// This object is used when sending deployment info
    /// back to the console.
    /// </summary>
    public class TargetDeploymentInfo : IXmlReadWrite
    {
        public static string XMLNODENAME = "deployment";

        private string deploymentName;
        private string deploymentId;
        /// <summary>
        /// Unknown is also the value that makes XmlRead derive the status from the entries.
        /// </summary>
        private DeployStatus status = DeployStatus.Unknown;
        private string statusInfo = "";
        private SafeLong time = new SafeLong(0);
        private List<TargetPackageInfo> packageInfo = new List<TargetPackageInfo>();
        private List<TargetPolicyInfo> policyInfo = new List<TargetPolicyInfo>();

        public TargetDeploymentInfo()
        {
        }

        public TargetDeploymentInfo(string id, string name, long time, DeployStatus status, string statusInfo)
        {
            this.deploymentId = id;
            this.deploymentName = name;
            this.time.Value = time;
            this.status = status;
            this.statusInfo = statusInfo;
        }

        public TargetDeploymentInfo(XmlNode node)
        {
            if (!XmlRead(node))
                throw new Exception("Failed to read XmlNode!");
        }

        /// <summary>
        /// Create from a DeploymentTarget 
        /// </summary>
        /// <param name="t"></param>
        /// <returns></returns>
        public static TargetDeploymentInfo Create(DeploymentTarget t, Deployment d)
        {
            // Each tuple is read as source id, status object and status text. A source id the
            // deployment does not know is skipped, as is any source whose type is neither Package
            // nor Policy. Entry times are the status object's time converted to file time.
            TargetDeploymentInfo tdi = new TargetDeploymentInfo(t.DeploymentId, d.Name, t.StatusTime.ToFileTime(), t.Status, t.StatusText);
            foreach (Welronix.Collection.Tuple<string, DeploymentStatus, string> s in t.SourceStatus)
            {
                DeploymentSource ds = d.GetSource(s.First);
                if (ds != null)
                {
                    if (ds.SourceType == SourceType.Package)
                        tdi.AddPackageInfo(new TargetPackageInfo(ds.Id, ds.Name, s.Second.Status, 
                                                                    s.Third, s.Second.Time.ToFileTime()));
                    else if (ds.SourceType == SourceType.Policy)
                        tdi.AddPolicyInfo(new TargetPolicyInfo(ds.Id, ds.Name, s.Second.Status,
                                                                    s.Third, s.Second.Time.ToFileTime()));
                }
            }
            return tdi;
        }		
		
        /// <summary>
        /// deploymentId is not copied. Entries are merged by id: a matching entry takes the new
        /// status, text and time, an unmatched one is appended, and entries found only here are
        /// kept.
        /// </summary>
        public void Update(TargetDeploymentInfo tdi)
        {
            deploymentName = tdi.deploymentName;
            status = tdi.status;
            statusInfo = tdi.statusInfo;
            time.Value = tdi.time.Value;

            foreach (TargetPackageInfo tpi in tdi.packageInfo)
            {
                UpdatePackageInfo(tpi);
            }
            foreach (TargetPolicyInfo tpi in tdi.policyInfo)
            {
                UpdatePolicyInfo(tpi);
            }
        }

        /// <summary>
        /// Only package entries appear in the text. Example: deployment "Rollout" with id "7",
        /// status Error and text "failed", holding one package "App" in Error with text "timeout",
        /// yields "Rollout [7] Error (failed) ([App]=Error (timeout) )".
        /// </summary>
        public override string ToString()
        {
            string s = "";
            foreach (TargetPackageInfo tpi in packageInfo)
            {
                string n = (StringUtil.HasContent(tpi.StatusInfo) ? String.Format(" ({0}) ", tpi.StatusInfo) : " "); 
                s += String.Format("[{0}]={1}{2}", tpi.PackageName, tpi.Status, n);
            }
            string m = (StringUtil.HasContent(statusInfo) ? String.Format(" ({0})", statusInfo) : "");
            return String.Format("{0} [{1}] {2}{3}{4}", deploymentName, deploymentId, status.ToString(), 
                                        m, (StringUtil.HasContent(s) ? String.Format(" ({0})", s) : ""));
        }

        public string DeploymentId
        {
            get
            {
                return deploymentId;
            }
            set
            {
                deploymentId = value;
            }
        }

        public string DeploymentName
        {
            get
            {
                return deploymentName;
            }
            set
            {
                deploymentName = value;
            }
        }

        public DeployStatus Status
        {
            get
            {
                return status;
            }
            set
            {
                status = value;
            }
        }

        public string StatusInfo
        {
            get
            {
                return statusInfo;
            }
            set
            {
                statusInfo = value;
            }
        }

        public long Time
        {
            get
            {
                return time.Value;
            }
            set
            {
                time.Value = value;
            }
        }

        /// <summary>
        /// Get the number of source/targets
        /// </summary>
        public int Sources
        {
            // Counts by walking both lists, which gives the same number as SourceCount.
            get
            {
                int nt = 0;
                foreach (TargetPackageInfo tpi in packageInfo)
                    nt++;
                foreach (TargetPolicyInfo tpi in policyInfo)
                    nt++;
                return nt;
            }
        }

        /// <summary>
        /// bool wheter there are any sources at all
        /// </summary>
        /// <returns>bool</returns>
        public bool HasSources()
        {
            return (packageInfo.Count > 0) || (policyInfo.Count > 0);
        }

        public int SourceCount
        {
            get
            {
                return (packageInfo.Count + policyInfo.Count);
            }
        }

        /// <summary>
        /// number of sources with error
        /// </summary>
        /// <returns></returns>
        public int GetSourceErrors()
        {
            // Counts entries whose status is exactly Error; FinishedWithErrors and other values do
            // not count.
            int t = 0;
            foreach (TargetPackageInfo tpi in packageInfo)
                t = ((tpi.Status == DeployStatus.Error) ? t + 1 : t);
            foreach (TargetPolicyInfo tpi in policyInfo)
                t = ((tpi.Status == DeployStatus.Error) ? t + 1 : t);
            return t;
        }

        /// <summary>
        /// bool wheter there are any sources with error
        /// </summary>
        /// <returns></returns>
        public bool HasSourceErrors()
        {
            return (GetSourceErrors() > 0);
        }

        /// <summary>
        /// returns whether all sources are either in error state or finish state.
        /// </summary>
        /// <returns></returns>
        public bool HasSourcesFinishOrError()
        {
            // With no entries at all the result is true, because t and err + f are both 0. One
            // Processing entry among Finished ones makes it false.
            int err = 0, f = 0, t = 0;
            foreach (TargetPackageInfo tpi in packageInfo)
            {
                err = ((tpi.Status == DeployStatus.Error) ? err + 1 : err);
                f = ((tpi.Status == DeployStatus.Finished) ? f + 1 : f);
                t++;
            }
            foreach (TargetPolicyInfo tpi in policyInfo)
            {
                err = ((tpi.Status == DeployStatus.Error) ? err + 1 : err);
                f = ((tpi.Status == DeployStatus.Finished) ? f + 1 : f);
                t++;
            }
            return ((t == (err + f)) ? true : false);
        }
        
        /// <summary>
        /// Update the package status
        /// </summary>
        /// <param name="tpi"></param>
        public void UpdatePackageInfo(TargetPackageInfo tpi)
        {
            // Ids are compared ignoring case under the current culture, and the first match wins.
            // A matched entry keeps its package name, and only its status, text and time change.
            // Stored ids must be non-null, since Equals is called on them.
            TargetPackageInfo info = null;
            foreach (TargetPackageInfo p in packageInfo)
            {
                if (p.PackageId.Equals(tpi.PackageId, StringComparison.CurrentCultureIgnoreCase))
                {
                    info = p;
                    break;
                }
            }
            if (info != null)
            {
                info.Status = tpi.Status;
                info.StatusInfo = tpi.StatusInfo;
                info.StatusTime = tpi.StatusTime;
            }
            else
            {
                AddPackageInfo(tpi);
            }
        }

        /// <summary>
        /// Update the policy status
        /// </summary>
        /// <param name="tpi"></param>
        public void UpdatePolicyInfo(TargetPolicyInfo tpi)
        {
            // Same matching and rules as UpdatePackageInfo, keyed by PolicyId.
            TargetPolicyInfo info = null;
            foreach (TargetPolicyInfo p in policyInfo)
            {
                if (p.PolicyId.Equals(tpi.PolicyId, StringComparison.CurrentCultureIgnoreCase))
                {
                    info = p;
                    break;
                }
            }
            if (info != null)
            {
                info.Status = tpi.Status;
                info.StatusInfo = tpi.StatusInfo;
                info.StatusTime = tpi.StatusTime;
            }
            else
            {
                AddPolicyInfo(tpi);
            }
        }

        public void AddPackageInfo(TargetPackageInfo tpi)
        {
            packageInfo.Add(tpi);
        }

        public void AddPolicyInfo(TargetPolicyInfo tpi)
        {
            policyInfo.Add(tpi);
        }

        /// <summary>
        /// Returns null rather than an empty array when there are no entries. Otherwise it returns
        /// a new array, so changing that array does not affect the list.
        /// </summary>
        public TargetPackageInfo[]  PackageInfo
        {
            get
            {
                if (packageInfo.Count > 0)
                    return packageInfo.ToArray();
                else
                    return null;
            }
        }

        public TargetPolicyInfo[] PolicyInfo
        {
            get
            {
                if (policyInfo.Count > 0)
                    return policyInfo.ToArray();
                else
                    return null;
            }
        }

        #region IXmlReadWrite Members

        public string XmlNodeName
        {
            get
            {
                return XMLNODENAME;
            }
        }

        /// <summary>
        /// The write type is passed on to each entry. The attribute and element names here are the
        /// ones XmlRead looks for, and status is written as the enum member name.
        /// </summary>
        public XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt)
        {
            XmlElement targetNode = doc.CreateElement(XMLNODENAME);
            
            XmlHelper.AppendAttribute(doc, targetNode, "name", this.deploymentName);
            XmlHelper.AppendAttribute(doc, targetNode, "id", this.deploymentId);
            XmlHelper.AppendAttribute(doc, targetNode, "time", this.time.ToString());
            XmlHelper.AppendAttribute(doc, targetNode, "status", this.status.ToString());
            XmlHelper.AppendElementCDATA(doc, targetNode, "statustext", StringUtil.NotNull(statusInfo));

            if (packageInfo != null && packageInfo.Count > 0)
            {
                foreach (TargetPackageInfo tpi in packageInfo)
                {
                    targetNode.AppendChild(tpi.XmlWrite(doc, wt));
                }
            }
            if (policyInfo != null && policyInfo.Count > 0)
            {
                foreach (TargetPolicyInfo tpi in policyInfo)
                {
                    targetNode.AppendChild(tpi.XmlWrite(doc, wt));
                }
            }

            return targetNode;
        }
        
        /// <summary>
        /// The lists are cleared before loading, so reading into an existing object replaces its
        /// entries. Entries are direct children selected by Package.XMLNODENAME and
        /// Policy.XMLNODENAME ("policy"). Each is parsed by the entry's XmlNode constructor, and
        /// the exception it throws for an entry without a status element propagates out of this
        /// method.
        /// </summary>
        public bool XmlRead(XmlNode node)
        {            
            if (node.Name.ToLower().Equals(XMLNODENAME))
            {
                this.deploymentId = XmlHelper.GetAttribute(node, "id");
                this.deploymentName = XmlHelper.GetAttribute(node, "name");
                time.Value = XmlHelper.GetAttributeAsLong(node, "time", 0);
                status = XmlHelper.GetAttributeAsEnum<DeployStatus>(node, "status", DeployStatus.Unknown);
                statusInfo = XmlHelper.GetElementInnerText(node, "statustext", "");

                packageInfo.Clear();
                XmlNodeList infos = node.SelectNodes(Package.XMLNODENAME);
                if (infos != null && infos.Count > 0)
                {
                    foreach (XmlNode info in infos)
                    {
                        packageInfo.Add(new TargetPackageInfo(info));
                    }
                }

                policyInfo.Clear();
                infos = node.SelectNodes(Policy.XMLNODENAME);
                if (infos != null && infos.Count > 0)
                {
                    foreach (XmlNode info in infos)
                    {
                        policyInfo.Add(new TargetPolicyInfo(info));
                    }
                }

                // An Unknown status, whether read or defaulted, is replaced by the status derived
                // from the entries just loaded.
                if (status == DeployStatus.Unknown)
                    status = GetDeploymentStatus(this);

                return true;
            }

            return false;
        }

        /// <summary>
        /// This read the deployment info from the deviceinfo data sent with the deviceinfo
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        public static TargetDeploymentInfo XmlReadFromDeviceInfo(XmlNode node)
        {
            // In this form id, name and time are child elements rather than attributes, and the
            // overall status is always derived from the entries instead of read. A node with
            // another name yields an empty object with Unknown status, not null.
            TargetDeploymentInfo tdi = new TargetDeploymentInfo();
            if (node.Name.ToLower().Equals(XMLNODENAME))
            {
                tdi.deploymentId = XmlHelper.GetElementInnerText(node, "id");
                tdi.deploymentName = XmlHelper.GetElementInnerText(node, "name");
                tdi.time.Value = XmlHelper.GetElementInnerTextAsLong(node, "deploymenttime", 0);

                XmlNodeList infos = node.SelectNodes("package");
                if (infos != null && infos.Count > 0)
                {
                    foreach (XmlNode info in infos)
                    {
                        // An entry that fails to parse comes back as null and is dropped, so one
                        // bad entry does not reject the whole summary.
                        TargetPackageInfo tpi = TargetPackageInfo.XmlReadFromDeviceInfo(info);
                        if (tpi != null)
                            tdi.packageInfo.Add(tpi);
                    }                    
                }

                infos = node.SelectNodes("policy");
                if (infos != null && infos.Count > 0)
                {
                    foreach (XmlNode info in infos)
                    {
                        TargetPolicyInfo tpi = TargetPolicyInfo.XmlReadFromDeviceInfo(info);
                        if (tpi != null)
                            tdi.policyInfo.Add(tpi);
                    }
                }
                tdi.status = GetDeploymentStatus(tdi);
            }
            
            return tdi;
        }

        /// <summary>
        /// Example: Error and Finished entries give FinishedWithErrors, and Error alone gives
        /// Error. Without an error, any Processing entry gives Processing, else Finished gives Finished. No entries,
        /// or only other statuses, give Unknown.
        /// </summary>
        public static DeployStatus GetDeploymentStatus(TargetDeploymentInfo tdi)
        {
            // Error outranks the rest: Error with Processing gives Error, and Error with
            // Processing and Finished gives FinishedWithErrors. Statuses other than these three
            // are ignored.
            bool foundError = false;
            bool foundProcessing = false;
            bool foundFinished = false;

            DeployStatus ds = DeployStatus.Unknown;
            foreach (TargetPackageInfo tpi in tdi.packageInfo)
            {
                if (tpi.Status == DeployStatus.Processing)
                    foundProcessing = true;
                else if (tpi.Status == DeployStatus.Error)
                    foundError = true;
                else if (tpi.Status == DeployStatus.Finished)
                    foundFinished = true;
            }           
            
            foreach (TargetPolicyInfo tpi in tdi.policyInfo)
            {
                if (tpi.Status == DeployStatus.Processing)
                    foundProcessing = true;
                else if (tpi.Status == DeployStatus.Error)
                    foundError = true;
                else if (tpi.Status == DeployStatus.Finished)
                    foundFinished = true;
            }

            // Without errors, an in-progress deployment reports Processing.
            if (foundError)
                ds = (foundFinished ? DeployStatus.FinishedWithErrors : DeployStatus.Error);
            else if (foundProcessing)
                ds = DeployStatus.Processing;
            else if (foundFinished)
                ds = DeployStatus.Finished;

            return ds;
        }
        #endregion
    }
}
