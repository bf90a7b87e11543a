/*
 * Searches field-keyed dictionaries of directory nodes and appends matching nodes to a list the
 * caller supplies, returning how many it added. Find runs FindRoutine once per query string.
 * FindRoutine picks either every dictionary or only those named in SearchFields, and
 * FindWithSearchArguments does the lookup and filtering for one dictionary. A node is checked
 * against the result list first, so it is never appended twice by that path. The search
 * description itself (entity type, domain and name/value arguments) can be written to and read
 * from a "search" XML element, and cloned.
 */
using System;
using System.Xml;
using Welronix.Xml;
using Welronix.Collection;
using Welronix.Util;
namespace Welronix.Remote
{
    using System.Collections.Generic;
    using System.Linq;
    using Welronix.Log;
    using Welronix.Remote.Search;

    public class EntitySearch : SearchBase<IDirectoryNode>, IXmlReadWrite, ICloneable
    {
        public const String XMLNODENAME = "search";
        private static readonly Logger Log;

        public EntitySearch()
        {

        }

        static EntitySearch()
        {
            Log = LogManager.Instance.GetLogger("Server");
        }

        /// <summary>
        /// XmlRead returns false for a node not named "search", and this constructor then throws a
        /// plain Exception. Enum.Parse inside XmlRead can also throw on an unknown entity type
        /// name.
        /// </summary>
        public EntitySearch(XmlNode node)
        {
            if (!XmlRead(node))
            {
                throw new Exception("Failed to read XmlNode!");
            }
        }

        public EntitySearch(String domain, EntityType searchEntity)
        {
            this.domain = domain;
            SearchEntity = searchEntity;
        }

        public EntitySearch(string domain, EntityType searchEntity, String search)
            : this(domain, searchEntity)
        {
            // Stores the search text as an argument under SEARCH_ALL, after the two-argument
            // constructor has set domain and entity type.
            this.AddArgument(SEARCH_ALL, search);
        }

        public static EntitySearch New()
        {
            return new EntitySearch();
        }

        public override string ToString()
        {
            return string.Format("{0}({1})", this.SearchEntity, this.domain);
        }

        /// <summary>
        /// Compared bitwise with each node's EntityType in FindWithSearchArguments, so a combined
        /// value admits nodes of any type it contains.
        /// </summary>
        public EntityType SearchEntity { get; set; }

        public static bool UseCache { get; set; }

        public override long Find(Dictionary<string, IWelronixDictionary<string, IDirectoryNode>> dictionaries, List<IDirectoryNode> result, SearchArguments arguments)
        {
            long found = 0;
            // found is captured by the lambda and summed over every query. Since duplicates are
            // skipped, the total is the number of nodes newly appended to result in this call.
            arguments.SearchQuery.ForEach(q => found += this.FindRoutine(dictionaries, result, q, arguments));

            return found;
        }

        private long FindRoutine(Dictionary<string, IWelronixDictionary<string, IDirectoryNode>> dictionaries, List<IDirectoryNode> result, string query, SearchArguments arguments)
        {
            long found = 0;
            SearchNode<IDirectoryNode>.NewChild(null, query, SearchOperation.And).Result = new List<IDirectoryNode>();
            if (arguments.SearchThroughEverything)
            {
                // Visits every dictionary regardless of SearchFields. CheckEntryType also lets
                // every node through in this mode.
                found += (from sf in dictionaries.Keys
                          select this.FindWithSearchArguments(dictionaries[sf], arguments, result, query)).Sum();
            }
            else
            {
                foreach (var sf in arguments.SearchFields)
                {
                    IWelronixDictionary<string, IDirectoryNode> dict;
                    // Field names are lowercased before lookup, so dictionary keys must be
                    // lowercase to match. A field with no dictionary adds nothing.
                    if (dictionaries.TryGetValue(sf.ToLower(), out dict))
                    {
                        found += this.FindWithSearchArguments(dict, arguments, result, query);
                    }
                }
            }

            return found;
        }

        /// <summary>
        /// Tokenizes the query into an expression tree. For each top-level expression it runs one
        /// sub-search per child term against the dictionary whose key equals the term's field,
        /// ignoring case. Each sub-search gets fresh SearchArguments holding only that term's
        /// entity type, query and field, plus the caller's Limit.
        /// </summary>
        private long FindRoutineForQuery(Dictionary<string, IWelronixDictionary<string, IDirectoryNode>> dictionaries, List<IDirectoryNode> result, string query, SearchArguments arguments)
        {
            SearchNode<IDirectoryNode>.NewChild(null, query, SearchOperation.And).Result = new List<IDirectoryNode>();

            var expression = new SearchExpression();
            var root = expression.Tokenize(query);
            long found = 0;

            root.ChildExpressions.ForEach(
                e =>
                {
                    var intermediate = new List<List<IDirectoryNode>>();

                    e.ChildExpressions.ForEach(x =>
                    {
                        dictionaries.Keys.ToList().ForEach(sf =>
                        {
                            var interim = new List<IDirectoryNode>();

                            if (!string.Equals(sf, x.Field, StringComparison.OrdinalIgnoreCase))
                            {
                                return;
                            }
                            
                            var sa = new SearchArguments
                            {
                                EntityTypes = new List<string>{
                                    x.EntityType.ToString()
                                },
                                SearchQuery = new List<string>{
                                    x.Query
                                }, 
                                Limit = arguments.Limit, 
                                SearchFields = new List<string>{ 
                                    x.Field
                                }
                            };

                            // For a not-equals term, the entries found by an empty query form the
                            // base set, and those found by the term's query are removed from it.
                            if (x.Operator == SearchExpression.Operator.NotEquals)
                            {
                                var excludeThese = new List<IDirectoryNode>();
                                this.FindWithSearchArguments(dictionaries[sf], sa, excludeThese, x.Query);
                                var includeThese = new List<IDirectoryNode>();
                                this.FindWithSearchArguments(dictionaries[sf], sa, includeThese, "");
                                interim.AddRange(includeThese.Where(m => !excludeThese.Contains(m)));
                            }
                            else
                            {
                                this.FindWithSearchArguments(dictionaries[sf], sa, interim, x.Query);
                            }

                            intermediate.Add(interim);
                        });
                    });

                    // And intersects all interim lists, seeded by the first, so it needs at least
                    // one. For example, terms yielding {a,b,c} and {b,c,d} add b and c and raise
                    // found by 2. These nodes are appended without checking result for duplicates.
                    if (e.Operator == SearchExpression.Operator.And)
                    {
                        var ints = intermediate.Skip(1).Aggregate(new HashSet<IDirectoryNode>(intermediate.First()), (h, e1) =>
                        {
                            h.IntersectWith(e1);
                            return h;
                        });
                        result.AddRange(ints);
                        found += ints.Count;
                    }
                    else
                    {
                        // Any other operator appends every interim list in turn, so a node matched
                        // by two terms is added and counted twice.
                        intermediate.ForEach(i => { result.AddRange(i); found += i.Count; });
                    }
                });

            return found;
        }

        private long FindWithSearchArguments(IWelronixDictionary<string, IDirectoryNode> t, SearchArguments arguments, ICollection<IDirectoryNode> result, string query)
        {
            long found = 0;
            // Null values are dropped before Limit is applied, so Limit caps the candidates
            // examined, not the nodes added. With Limit 10 and only 3 of the first 10 of the right
            // type, 3 are added.
            IEnumerable<KeyValuePair<string, IDirectoryNode>> retval = t.Search(query, false).Where(entry => entry.Value != null);

            if (arguments.Limit > 0)
            {
                retval = retval.Take(arguments.Limit);
            }

            foreach (KeyValuePair<String, IDirectoryNode> entry in retval)
            {
                lock (entry.Value)
                {
                    // A node is added only if it passes CheckEntryType, shares a bit with
                    // SearchEntity and is not yet in result. The lock on the node is held for the
                    // whole check-and-add.
                    IDirectoryNode dn = entry.Value;
                    // ReSharper disable once BitwiseOperatorOnEnumWihtoutFlags
                    if (CheckEntryType(arguments, dn) && (this.SearchEntity & dn.EntityType) > 0 && !result.Contains(dn))
                    {
                        result.Add(dn);
                        found++;
                    }
                }
            }

            if (found > 0)
            {
                Log.Debug("EntitySearch.Find", "Found " + found + " entries, domain=" + t.Domain + " dictionary=" + t.Name + " searchString=" + arguments.SearchQuery);
            }

            return found;
        }

        /// <summary>
        /// Returns true under SearchThroughEverything. Otherwise the node's EntityType name must
        /// equal one of arguments.EntityTypes, ignoring case under the current culture, so an empty
        /// list rejects every node.
        /// </summary>
        private static bool CheckEntryType(SearchArguments arguments, IDirectoryNode node)
        {
            if (arguments.SearchThroughEverything)
            {
                return true;
            }
            if (!arguments.EntityTypes.Exists(x => String.Equals(x, node.EntityType.ToString(), StringComparison.CurrentCultureIgnoreCase)))
            {
                return false;
            }
            return true;
        }

        public string XmlNodeName
        {
            get { return XMLNODENAME; }
        }

        /// <summary>
        /// Writes the entity type by name and the domain as attributes. Each argument becomes an
        /// "arg" child that holds its value in CDATA and its key in a name attribute.
        /// </summary>
        public XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt)
        {
            XmlElement node = doc.CreateElement(XMLNODENAME);
            XmlHelper.AppendAttribute(doc, node, "sentity", SearchEntity.ToString());
            XmlHelper.AppendAttribute(doc, node, "domain", domain);
            foreach (Pair<string, string> arg in Args)
            {
                XmlElement argNode = XmlHelper.AppendElementCDATA(doc, node, "arg", arg.Second);
                XmlHelper.AppendAttribute(doc, argNode, "name", arg.First);
            }
            return node;
        }

        public bool XmlRead(XmlNode node)
        {
            // The name is lowercased before comparison, so "Search" is accepted too.
            if (!node.Name.ToLower().Equals(XMLNODENAME))
            {
                return false;
            }
            SearchEntity = (EntityType)Enum.Parse(typeof(EntityType), XmlHelper.GetAttribute(node, "sentity"));
            domain = XmlHelper.GetAttribute(node, "domain");
            // Every child node is taken as an argument without checking its name, and each is
            // appended to the existing Args.
            foreach (XmlNode argNode in node.ChildNodes)
            {
                Args.Add(new Pair<string, string> { First = XmlHelper.GetAttribute(argNode, "name"), Second = argNode.InnerText });
            }
            return true;
        }

        public object Clone()
        {
            // Args is copied into a new list, so adding or removing arguments on the clone leaves
            // this instance's list unchanged.
            return new EntitySearch
                       {
                           SearchEntity = this.SearchEntity,
                           domain = this.domain,
                           Args = new List<Pair<string, string>>(this.Args)
                       };
        }
    }
}
