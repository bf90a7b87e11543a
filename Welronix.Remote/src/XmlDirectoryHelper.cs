/*
 * Writes a tree of IDirectoryNode entries to XML, with one overload building XmlNode output and
 * the other XElement output by the same algorithm. Each call walks a run of siblings and writes
 * every node that passes the archive filter. Each written node is appended to the parent, and the
 * call recurses into its children with one less level until level reaches zero.
 */
using System;
using System.Xml;
using System.Xml.Linq;

using Welronix.Xml;
using Welronix.Collection;
using Welronix.Log;


namespace Welronix.Remote
{
    public class XmlDirectoryHelper
    {
        /// <summary>
        /// With a null xmlParent, the first written node becomes the parent returned through ref
        /// and the walk stops after it. Otherwise siblings are appended until a node has no parent
        /// or is the last child, or NextNode is null.
        /// </summary>
        public static bool XmlWriteNodes(Node<IDirectoryNode> node, XmlDocument doc, ref XmlNode xmlParent, XmlWriteType wt, int level, bool archived, Logger log)
        {
            bool ok = true;

            try
            {
                // A level of zero or less writes nothing; level 1 writes the siblings without
                // children, and level 2 adds one layer below them.
                if (level > 0)
                {
                    bool first = true;
                    Node<IDirectoryNode> n = node;

                    do
                    {
                        XmlNode xml = null;

                        // When archived is true every node is written; when false only nodes not
                        // marked archived are, though skipped nodes still advance the walk.
                        if (archived || n.Data.Archived == archived)
                        {
                            try
                            {
								xml = n.Data.XmlWrite(doc, wt);

								if (xmlParent == null)
								{
									xmlParent = xml;
									first = false;
								}
								else
								{
									xmlParent.AppendChild(xml);
								}

								if (n.HasChild())
								{
									XmlWriteNodes(n.ChildNode, doc, ref xml, wt, level - 1, archived, log);
								}

							}
							catch (Exception ex1)
							{
								// A failure on one node is logged and the walk goes on with its
								// siblings; the recursive call's result is not checked.
								log.Exception("GetUserList.XmlWriteNodes", "While writing node=" + n.Data + " -> " + ex1.ToString());
								xml = null;
							}
                        }
						if (!first || !n.HasParent() || n.IsLastChild()) break;
                        n = n.NextNode;
                    } while (n != null);
                }
               
            }
            catch (Exception ex)
            {
                log.Exception("GetUserList.XmlWriteNodes", ex.ToString());
                ok = false;
            }

            return ok;
        }

        public static bool XmlWriteNodes(Node<IDirectoryNode> node, XmlDocument doc, ref XElement xmlParent, XmlWriteType wt, int level, bool archived, Logger log)
        {
            bool ok = true;

            try
            {
                if (level > 0)
                {
                    bool first = true;
                    Node<IDirectoryNode> n = node;

                    do
                    {
                        XElement xml = null;

                        if (archived || n.Data.Archived == archived)
                        {
                            try
                            {
                                // Converts the XmlNode produced by the node's own XmlWrite, so
                                // both overloads share that per-node output.
                                xml = n.Data.XmlWrite(doc, wt).ToXElement();

                                if (xmlParent == null)
                                {
                                    xmlParent = xml;
                                    first = false;
                                }
                                else
                                {
                                    xmlParent.Add(xml);
                                }

                                if (n.HasChild())
                                {
                                    XmlWriteNodes(n.ChildNode, doc, ref xml, wt, level - 1, archived, log);
                                }

                            }
                            catch (Exception ex1)
                            {
                                log.Exception("GetUserList.XmlWriteNodes", "While writing element=" + n.Data + " -> " + ex1.ToString());
                                xml = null;
                            }
                        }
                        if (!first || !n.HasParent() || n.IsLastChild()) break;
                        n = n.NextNode;
                    } while (n != null);
                }

            }
            catch (Exception ex)
            {
                log.Exception("GetUserList.XmlWriteNodes", ex.ToString());
                ok = false;
            }

            return ok;
        }
    }
}
