/*
 * Base for searches over a set of named dictionaries. It keeps a lower-cased domain and an ordered
 * list of name/value arguments, and leaves the lookup itself to Find in subclasses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Welronix.Collection;

namespace Welronix.Remote.Search
{
    public abstract class SearchBase<TValue>
    {
        public static String SEARCH_ALL = "*";

        /// <summary>
        /// Stores the value lower-cased. ToLower is called on the value directly, so setting null
        /// throws.
        /// </summary>
        public String Domain { get { return domain; } set { domain = value.ToLower(); } }
        public void AddArgument(String name, String value)
        {
            Args.Add(new Pair<string, string>(name, value));
        }

        public Pair<String, String>[] Arguments
        {
            // Returns null instead of an empty array when there are no arguments, and an array
            // copy otherwise. The setter copies the given array into a new list.
            get { return Args.Count > 0 ? Args.ToArray() : null; }
            set { Args = new List<Pair<String, String>>(value); }
        }
        protected String domain;
        protected List<Pair<String, String>> Args = new List<Pair<string, string>>();

        protected SearchBase()
        {
        }

        public abstract long Find(Dictionary<string, IWelronixDictionary<string, TValue>> dictionaries, List<TValue> result, SearchArguments arguments);
        
    }
}
