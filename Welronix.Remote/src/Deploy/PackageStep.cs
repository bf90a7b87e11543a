/*
 * Holds one step of a deployment package: an ordered action with a client-side file path and a
 * server-side file path, an error policy, a validation flag, optional DynamicMatch conditions and
 * a list of named parameters. The step is converted in three ways. ISerializable gives a binary
 * form. XmlWrite writes a full XML form, which XmlRead and the XmlNode constructor read back.
 * XmlWriteToTarget writes a per-target XML form that expands dynamic parameter values for a given
 * device and user. classLock guards the parameter list, and every method that reads or writes that
 * list takes the lock; the plain properties are not locked.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Runtime.Serialization;
using Welronix.Xml;
using Welronix.Remote.Device;
using Welronix.Remote.User;
using Welronix.Collection;
namespace Welronix.Remote.Deploy
{
    /// <summary>
    /// Deployment package step.
    /// </summary>
    [Serializable()]
    public class PackageStep : ISerializable, IPackageStep, IXmlReadWrite, ICloneable
    {
        #region Private members
        /// <summary>
        /// No constructor sets this, so it is 0 until StorageId or Clone assigns it. It is not part
        /// of the binary or XML forms.
        /// </summary>
        private int storageId;
        private string name;
        private string description;
        /// <summary>
        /// Stays null until it is assigned or XmlRead meets a conditions element. XmlWrite leaves
        /// the conditions element out while it is null.
        /// </summary>
        private List<DynamicMatch> conditions;
        private int order;
        private string action;
        private string localfilepath;
        private string remotefilepath;
        /// <summary>
        /// These initializers also apply to the XmlNode constructor, because field initializers run
        /// before the constructor body. A step read from XML that has no onerror or validate
        /// attribute therefore still gets AbortDep and true.
        /// </summary>
        private ErrorAction actionOnError = ErrorAction.AbortDep;
        private bool validate = true;
        /// <summary>
        /// Name/value pairs kept in insertion order. GetParam and SetParam match names
        /// case-insensitively, so "Timeout" and "TIMEOUT" refer to the same entry.
        /// </summary>
        private List<Pair<string, object>> parameters = new List<Pair<string, object>>();
        /// <summary>
        /// Guards parameters and the XML read and write blocks. It is created by its initializer,
        /// so it already exists when the XmlNode constructor calls XmlRead, which locks on it.
        /// </summary>
        private Object classLock = new object();
        #endregion
        #region Public interface
        /// <summary>
        /// Constructor - PackageStep
        /// </summary>
        /// <param name="name">Package step name (should be unique in package)</param>
        /// <param name="description">Package step description</param>
        /// <param name="order">Order of execution</param>
        /// <param name="action">Action to perform on the 
        /// client (i.e. install, verify, or update)</param>
        /// <param name="remotefilepath">File path on the client where the 
        /// package file will be dropped and the action will be performed</param>
        /// <param name="localfilepath">File path on the server where the package 
        /// file will the retrieved for this package step</param>
        public PackageStep(string name,
            string description,
            int order, 
            string action, 
            string remotefilepath, 
            string localfilepath)
        {
            this.order = order;
            this.action = action;
            this.remotefilepath = remotefilepath;
            this.localfilepath = localfilepath;
            this.name = name;
            this.description = description;
        }
        /// <summary>
        /// Constructor - PackageStep
        /// </summary>
        /// <param name="order">Order of execution</param>
        /// <param name="action">Action to perform on the 
        /// client (i.e. install, verify, or update)</param>
        /// <param name="remotefilepath">File path on the client where the 
        /// package file will be dropped and the action will be performed</param>
        /// <param name="localfilepath">File path on the server where the package 
        /// file will the retrieved for this package step</param>
        public PackageStep(int order, string action, string remotefilepath, string localfilepath)
        {
            this.order = order;
            this.action = action;
            this.remotefilepath = remotefilepath;
            this.localfilepath = localfilepath;
            // This overload does not take a name or description, so they become empty strings
            // rather than null.
            this.name = "";
            this.description = "";
        }

        /// <summary>
        /// Constructor - PackageStep
        /// </summary>
        /// <param name="order">Order of execution</param>
        /// <param name="action">Action to perform on the 
        /// client (i.e. install, verify, or update)</param>
        public PackageStep(int order, string action)
        {
            this.order = order;
            this.action = action;
            // The file paths become empty strings rather than null, for steps whose action needs
            // no file.
            this.remotefilepath = "";
            this.localfilepath = "";
            this.name = "";
            this.description = "";
        }
        /// <summary>
        /// Constructor - PackageStep - Reconstructs this object from an xml node
        /// </summary>
        /// <param name="node">An XmlNode Description from which this object will be recreated</param>
        public PackageStep(System.Xml.XmlNode node)
        {
            // XmlRead returns false only when the element name is not packagestep. Bad content
            // inside a matching element, such as a non-numeric order, throws from XmlRead itself
            // and never reaches this check.
            if (!this.XmlRead(node))
            {
                throw new Exception("Failed to read XmlNode!");
            }
        }
        /// <summary>
        /// Serialization constructor - Needed to implement the ISerializable interface
        /// </summary>
        /// <param name="info">The serialized data</param>
        /// <param name="context">The serialization context</param>
        protected PackageStep(SerializationInfo info, StreamingContext context)
        {
            // Reads back exactly the nine keys that GetObjectData writes. storageId and conditions
            // are not among them, so after deserialization they keep their defaults of 0 and null.
            this.name = info.GetString("name");
            this.description = info.GetString("desc");
            this.order = info.GetInt32("order");
            this.action = info.GetString("action");
            this.remotefilepath = info.GetString("rpath");
            this.localfilepath = info.GetString("lpath");
            this.parameters = (List<Pair<string, object>>)info.GetValue("params", typeof(List<Pair<string, object>>));
            this.validate = info.GetBoolean("validate");
            // onerror is stored as a 16-bit integer, matching the short cast in GetObjectData, and
            // is cast back to the enum here.
            this.actionOnError = (ErrorAction) info.GetInt16("onerror");
        }
        /// <summary>
        /// For the ISerializable interface
        /// </summary>
        /// <param name="info">The serialized data</param>
        /// <param name="context">The serialization context</param>
        [System.Security.Permissions.SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.Demand, SerializationFormatter = true)]
        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // These key names must match the ones read in the serialization constructor; renaming
            // one on only one side makes GetString or GetValue throw on deserialization.
            info.AddValue("name", this.name);
            info.AddValue("desc", this.description);
            info.AddValue("order", this.order);
            info.AddValue("action", this.action);
            info.AddValue("rpath", this.remotefilepath);
            info.AddValue("lpath", this.localfilepath);
            info.AddValue("params", this.parameters);
            info.AddValue("validate", this.validate);
            info.AddValue("onerror", (short)this.actionOnError);
        }
        /// <summary>
        /// Element name used by both XML writers. XmlRead compares it against the lowercased node
        /// name, so it must stay lowercase.
        /// </summary>
        public static string XMLNODENAME = "packagestep";

        /// <summary>
        /// Read and written without taking classLock, like the other simple properties.
        /// </summary>
        public ErrorAction OnError
        {
            get
            {
                return this.actionOnError;
            }
            set
            {
                this.actionOnError = value;
            }
        }

        /// <summary>
        /// Walks the parameters in order and returns the value of the first one whose name matches
        /// under a current-culture, case-insensitive comparison. It returns null both when no name
        /// matches and when the matching parameter holds null, so callers cannot tell those two
        /// cases apart.
        /// </summary>
        public Object GetParam(string name)
        {
            Object ret = null;
            lock (this.classLock)
            {
                foreach (Pair<string, object> p in this.parameters)
                {
                    if (p.First.Equals(name, StringComparison.CurrentCultureIgnoreCase))
                    {
                        ret = p.Second;
                        break;
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Searches for the first parameter whose name matches case-insensitively and, if found,
        /// replaces its value in place, keeping the original spelling and position of the name.
        /// Otherwise it appends a new pair. Example: after SetParam("Timeout", 5), a call to
        /// SetParam("TIMEOUT", 9) leaves one pair named "Timeout" with the value 9.
        /// </summary>
        public void SetParam(string name, object value)
        {
            lock (this.classLock)
            {
                Pair<string, object> param = null;
                foreach (Pair<string, object> p in this.parameters)
                {
                    if (p.First.Equals(name, StringComparison.CurrentCultureIgnoreCase))
                    {
                        param = p;
                        break;
                    }
                }
                if (param == null)
                {
                    this.parameters.Add(new Pair<string, object>(name, value));
                }
                else
                {
                    param.Second = value;
                }
            }
        }

        public void ClearParams()
        {
            lock (this.classLock)
            {
                this.parameters.Clear();
            }
        }

        /// <summary>
        /// True if validating the package step input
        /// </summary>
        public bool Validate
        {
            // Written as the validate attribute of the remotefilepath element in XmlWrite, and
            // read back from there.
            get {  return this.validate; }
            set { this.validate = value; }
        }

        /// <summary>
        /// Storage id
        /// </summary>
        public int StorageId
        {
            get { return this.storageId; }
            set { this.storageId = value; }
        }

        /// <summary>
        /// Order
        /// </summary>
        public int Order
        {
            get { return this.order; }
            set { this.order = value; }
        }

        /// <summary>
        /// Action
        /// </summary>
        public string Action
        {
            get { return this.action; }
            set { this.action = value; }
        }

        /// <summary>
        /// Conditions
        /// </summary>
        public List<DynamicMatch> Conditions
        {
            // Returns the list object itself, not a copy, and does not take classLock. Changes a
            // caller makes to it show up in this step and in any clone.
            get { return this.conditions; }
            set { this.conditions = value; }
        }

        /// <summary>
        /// Name
        /// </summary>
        public string Name
        {
            get { return this.name; }
            set { this.name = value; }
        }

        /// <summary>
        /// Description
        /// </summary>
        public string Description
        {
            get { return this.description; }
            set { this.description = value; }
        }
        /// <summary>
        /// Parameters
        /// </summary>
        public List<Pair<string,object>> Parameters
        {
            // Builds a new list of new pairs under the lock. Callers can change what they receive
            // without touching the step, although the value objects inside the pairs are shared.
            get 
            {
                List<Pair<string, object>> parms = new List<Pair<string, object>>();
                lock (this.classLock)
                {
                    foreach (Pair<string, object> p in this.parameters) { parms.Add(new Pair<string, object>(p.First, p.Second)); }
                }
                return parms;
            }
            set
            {
                // Replaces the contents with copies of the given pairs, all under one lock, so
                // GetParam and SetParam never see a half-filled list. Duplicate names are kept as
                // given, and GetParam then finds only the first of them.
                lock (this.classLock)
                {
                    this.parameters.Clear();
                    foreach (Pair<string, object> p in value) { this.parameters.Add(new Pair<string, object>(p.First, p.Second)); }
                }
            }
        }

        /// <summary>
        /// Remote File Path
        /// </summary>
        public string RemoteFilePath
        {
            get { return this.remotefilepath; }
            set { this.remotefilepath = value; }
        }

        /// <summary>
        /// Local File Path
        /// </summary>
        public string LocalFilePath
        {
            get { return this.localfilepath; }
            set { this.localfilepath = value; }
        }
        #endregion

        #region IXMLReadWrite Members

        /// <summary>
        /// Xml node name
        /// </summary>
        public string XmlNodeName
        {
            get { return PackageStep.XMLNODENAME; }
        }

        /// <summary>
        /// Builds the form sent to a target device. It writes order and onerror as attributes,
        /// action and both paths as elements, and a parameters element with one CDATA child per
        /// parameter, named after the parameter. Name, description, validate and conditions are
        /// left out, and parameters whose value is null are skipped. Dynamic values are resolved
        /// for the given device and user through DynamicHelper.ProcessData before they are written.
        /// </summary>
        public System.Xml.XmlNode XmlWriteToTarget(System.Xml.XmlDocument doc, IDevice device, IUser user)
        {
            System.Xml.XmlElement ele = doc.CreateElement(PackageStep.XMLNODENAME);
            lock (this.classLock)
            {
                XmlHelper.AppendAttribute(doc, ele, "order", this.order.ToString());
                // Writes the enum name in lowercase, so AbortDep becomes "abortdep". XmlWrite
                // keeps the original casing.
                XmlHelper.AppendAttribute(doc, ele, "onerror", this.actionOnError.ToString().ToLower());
                XmlHelper.AppendElementInnerText(doc, ele, "action", this.action);
                XmlHelper.AppendElementInnerText(doc, ele, "remotefilepath", this.remotefilepath);
                XmlHelper.AppendElementInnerText(doc, ele, "localfilepath", this.localfilepath);
                // save parameters
                System.Xml.XmlNode parameters = XmlHelper.AppendElement(doc, ele, "parameters");
                foreach (Pair<string, object> p in this.parameters)
                {
                    if (p.Second != null)
                    {
                        // check if we need to convert the value here.
                        if (p.Second.ToString().StartsWith("$") || p.Second.ToString().Contains("[$"))
                        {
                            // The whole value is handed to DynamicHelper.ProcessData when its text
                            // starts with '$' or contains "[$" anywhere, and the result is stored
                            // as CDATA.
                            XmlHelper.AppendElementCDATA(doc, parameters, p.First, DynamicHelper.ProcessData(p.Second.ToString(), device, user));
                        }
                        else if (p.Second.ToString().StartsWith("<"))
                        {
                            // A value starting with '<' is parsed as XML so that dynamic
                            // expressions inside its text and attributes can be expanded. LoadXml
                            // throws XmlException when the text is not well-formed, and nothing
                            // here catches it, so the exception leaves XmlWriteToTarget.
                            string data;
                            XmlDocument tmpdoc = new XmlDocument();
                            tmpdoc.LoadXml(p.Second.ToString());
                            if (ProcessParameters(tmpdoc.DocumentElement, device, user))
                            {
                                // The value is re-serialized only when ProcessParameters actually
                                // changed something in the tree.
                                data = tmpdoc.DocumentElement.OuterXml;
                            }
                            else
                            {
                                // If nothing was expanded, the original string is written as
                                // given, keeping its exact formatting instead of the re-serialized
                                // OuterXml.
                                data = p.Second.ToString();
                            }
                            XmlHelper.AppendElementCDATA(doc, parameters, p.First, data);
                        }
                        else
                        {
                            // Any other value is written through ToString, so numbers and other
                            // objects become their default string form.
                            XmlHelper.AppendElementCDATA(doc, parameters, p.First, p.Second.ToString());
                        }
                    }
                }
            }
            return ele;
        }

        /// <summary>
        /// Walks a node and all its descendants, replacing text and attribute values that start
        /// with '$' or contain "[$" with the result of DynamicHelper.ProcessData. It returns true
        /// if any replacement happened anywhere in the subtree, which XmlWriteToTarget uses to
        /// choose between re-serializing and keeping the original string. Example: for &lt;cmd
        /// arg="$x"&gt;run&lt;/cmd&gt; the attribute is expanded, "run" stays as it is, and the
        /// result is true.
        /// </summary>
        protected bool ProcessParameters(System.Xml.XmlNode node, IDevice device, IUser user)
        {
            bool retn = false;
            // Only nodes without children have their text expanded here; element text is reached
            // through its text and CDATA child nodes below.
            if (!node.HasChildNodes && node.InnerText != null && node.InnerText.Length > 0)
            {
                // Indexing [0] is safe here because the enclosing check requires at least one
                // character.
                if (node.InnerText[0] == '$' || node.InnerText.Contains("[$"))
                {
                    node.InnerText = DynamicHelper.ProcessData(node.InnerText, device, user);
                    retn = true;
                }
            }
            // Non-element nodes such as text and CDATA have null Attributes, hence the null check.
            if (node.Attributes != null && node.Attributes.Count > 0)
            {
                foreach (System.Xml.XmlAttribute attribute in node.Attributes)
                {
                    if (attribute.Value != null && attribute.Value.Length > 0)
                    {
                        if (attribute.Value[0] == '$' || attribute.Value.Contains("[$"))
                        {
                            attribute.Value = DynamicHelper.ProcessData(attribute.Value, device, user);
                            retn = true;
                        }
                    }
                }
            }
            if (node.HasChildNodes)
            {
                foreach (System.Xml.XmlNode subnode in node.ChildNodes)
                {
                    // Every child is visited even after a change has been found, so all
                    // expressions in the subtree get expanded, not just the first.
                    if (this.ProcessParameters(subnode, device, user))
                    {
                        retn = true;
                    }
                }
            }
            return retn;
        }

        /// <summary>
        /// Writes the full form that XmlRead reads back. Name, desc, order and onerror go into
        /// attributes; action and both paths go into elements, with validate as an attribute of
        /// remotefilepath. Conditions are written when set, followed by the parameters. The wt
        /// value is only passed on to each condition's own writer.
        /// </summary>
        public System.Xml.XmlNode XmlWrite(System.Xml.XmlDocument doc, XmlWriteType wt)
        {
            System.Xml.XmlElement ele = doc.CreateElement(PackageStep.XMLNODENAME);
            lock (this.classLock)
            {
                XmlHelper.AppendAttribute(doc, ele, "name", this.name);
                XmlHelper.AppendAttribute(doc, ele, "desc", this.description);
                XmlHelper.AppendAttribute(doc, ele, "order", this.order.ToString());
                // Uses the enum name as it is, for example "AbortDep", which GetAttributeAsEnum in
                // XmlRead turns back into the value.
                XmlHelper.AppendAttribute(doc, ele, "onerror", this.actionOnError.ToString());
                XmlHelper.AppendElementInnerText(doc, ele, "action", this.action);
                XmlElement rfpele = XmlHelper.AppendElementInnerText(doc, ele, "remotefilepath", this.remotefilepath);
                // bool.ToString gives "True" or "False", both of which bool.Parse in XmlRead
                // accepts.
                XmlHelper.AppendAttribute(doc, rfpele, "validate", this.validate.ToString());
                XmlHelper.AppendElementInnerText(doc, ele, "localfilepath", this.localfilepath);
                if (this.conditions != null)
                {
                    XmlElement conditionsnode = XmlHelper.AppendElement(doc, ele, "conditions");
                    foreach (DynamicMatch c in this.conditions)
                    {
                        conditionsnode.AppendChild(c.XmlWrite(doc, wt));
                    }
                }
                // save parameters
                XmlHelper.AppendValuePairList(doc, ele, "parameters", this.parameters, false);
            }
            return ele;
        }

        /// <summary>
        /// Fills the step from a packagestep element, matching the element name case-insensitively,
        /// and returns false without changing anything for any other name. Missing attributes fall
        /// back to defaults. Child elements are matched by lowercased name and unknown ones are
        /// ignored, while fields whose element is missing keep their current values. It returns
        /// true as soon as the name matches, even if no child elements are present.
        /// </summary>
        public bool XmlRead(System.Xml.XmlNode node)
        {
            // is it valid node
            if (node.Name.ToLower().Equals(PackageStep.XMLNODENAME))
            {
                lock (this.classLock)
                {
                    this.name = XmlHelper.GetAttribute(node, "name", "");
                    this.description = XmlHelper.GetAttribute(node, "desc", "");
                    // int.Parse throws FormatException on non-numeric text, which aborts the whole
                    // read; a missing attribute gives order 0.
                    this.order = int.Parse(XmlHelper.GetAttribute(node, "order", "0"));
                    this.actionOnError = XmlHelper.GetAttributeAsEnum<ErrorAction>(node, "onerror", ErrorAction.AbortDep);
                    foreach (XmlNode child in node.ChildNodes)
                    {
                        switch (child.Name.ToLower())
                        {
                            case "action":
                                this.action = child.InnerText;
                                break;
                            case "remotefilepath":
                                this.remotefilepath = child.InnerText;
                                // A missing validate attribute means true. bool.Parse accepts
                                // "true" or "false" in any casing and throws on any other text.
                                this.validate = bool.Parse(XmlHelper.GetAttribute(child, "validate", "True"));
                                break;
                            case "localfilepath":
                                this.localfilepath = child.InnerText;
                                break;
                            case "conditions":
                                // Each conditions element starts a fresh list, so if several
                                // appear, the last one wins.
                                this.conditions = new List<DynamicMatch>();
                                // A bare element name in SelectNodes selects only the direct
                                // children with that name, not deeper descendants.
                                XmlNodeList matches = child.SelectNodes(Welronix.Remote.DynamicMatch.XMLNODENAME);
                                if (matches != null && matches.Count > 0)
                                {
                                    foreach (XmlNode match in matches)
                                    {
                                        this.conditions.Add(new DynamicMatch(match));
                                    }
                                }
                                break;
                        }
                    }
                    List<Pair<string, object>> parms = XmlHelper.GetValuePairList(node, "parameters", false);
                    // The parameters are replaced only when the helper returns a list; otherwise
                    // the current list, often the empty initial one, is kept.
                    if (parms != null) { this.parameters = parms; }
                }
                return true;
            }
            // otherwise failed
            return false;
        }
        #endregion

        /// <summary>
        /// Returns the string representation of this object - used for debugging purposes.
        /// </summary>
        /// <returns>The string representation of this object</returns>
        public override string ToString()
        {
            // Example: action "install", remote path "r" and local path "l" give "install(r->l)".
            return string.Format("{0}({1}->{2})", this.action, this.remotefilepath, this.localfilepath);
        }

        /// <summary>
        /// Copies every field into a new step. The parameters become new pairs holding the same
        /// value objects, but conditions is the same list object, so adding or removing a condition
        /// affects both steps.
        /// </summary>
        public object Clone()
        {
            // The constructor's order and action are overwritten again below. It is used only to
            // get an instance whose parameter list and lock are freshly initialised.
            PackageStep step = new PackageStep(this.Order, this.Action);
            lock (this.classLock)
            {
                step.name = this.name;
                step.description = this.description;
                step.storageId = this.storageId;
                step.actionOnError = this.actionOnError;
                step.order = this.order;
                step.action = this.action;
                step.localfilepath = this.localfilepath;
                step.remotefilepath = this.remotefilepath;
                step.conditions = this.conditions;
                step.validate = this.validate;
                foreach (Pair<string, object> p in this.parameters) { step.parameters.Add(new Pair<string,object>(p.First, p.Second)); }
            }
            return step;
        }
    }
}
