using System;
using System.Text;
using System.Xml;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Collections;
using System.IO.Compression;
using Welronix.Xml;

namespace Welronix.RSet
{
	/// <summary>
	/// Root container: an ordered list of Sets, each usually holding one key that names its group
	/// in JSON.
	/// </summary>
	public class RSet : RSetObject, IEnumerable<Set>
	{
		public const string Name = "rvlset";
		
		private List<Set> sets = new List<Set>();
		
		public RSet() { }
		
		public RSet (XmlNode rvlSetNode)
		{
			this.XmlRead(rvlSetNode);
		}
		
		public RSet (string json)
		{
			this.FromJson(json);
		}
		
		public void Clear()
		{
			this.sets.Clear();
		}
		
		public int Count
		{
			get { return this.sets.Count; }
		}
		
		public void AddRange(Set[] list)
		{
			foreach(Set set in list)
			{
				this.Add(set);
			}
		}
		
		public Set[] ToArray()
		{
			return this.sets.ToArray();
		}
		
		public virtual Set Add(Set set)
		{
			this.sets.Add(set);
			return set;	
		}
		
		/// <summary>
		/// Wraps the given set in a new one-key Set and returns that wrapper, not the argument.
		/// </summary>
		public virtual Set Add(string key, Set set)
		{
			Set s = new Set();
			s.Add(key, set);
			
			this.Add(s);
			return s;
		}
		
		public bool Remove(Set set)
		{
			return this.sets.Remove(set);
		}

		public bool HasKey(string key)
		{
			foreach (Set set in this.sets)
			{
				if (set.HasKey(key))
				{
					return true;
				}
			}
			return false;
		}
		
		/// <summary>
		/// Returns the first match in insertion order, or null when no set has the path.
		/// </summary>
		public RSetObject FindExact(string path)
		{
			RSetObject obj = null;
			foreach( Set set in this.sets )
			{
				if( (obj = set.FindExact(path)) != null )
				{
					break;
				}
			}
			
			return obj;
		}

		// Find returns an RSetObject object if the search path is in RSetObject notation.
		// Example: bookmarks/[1]/bookmark 
		public RSetObject Find(string key)
		{
			RSetObject obj = null;
			foreach( Set set in this.sets )
			{
				if( (obj = set.Find(key)) != null )
				{
					break;
				}
			}
			
			return obj;
		}

		// Indexer allows us to search by key name instead of having to call the Find method
		// while passing it a key name as the param
		// Example:rSet["bookmarks"] instead of rSet.Find("bookmarks");
		public Set this[string key]
		{
			get 
			{ 
				// Only a single path segment is accepted here; use Find or FindExact for paths.
				if( string.IsNullOrEmpty(key) || key.IndexOf('/') != -1 || key.IndexOf('\\') != -1 )
					throw new ArgumentException("Invalid key provided");
				
				// The cast throws InvalidCastException when the key holds a value type rather than
				// a Set.
				return (Set) this.FindExact(key); 
			}
		}

		// FindRootSets wil return an array of Set objects that have the key directly under the root node.
		// Only used when you know the key is referring to a Set element. 
		public Set[] FindRootSets(string key)
		{
			if( string.IsNullOrEmpty(key) || key.IndexOf('/') != -1 || key.IndexOf('\\') != -1 )
				throw new ArgumentException("Invalid key provided");
				
			List<Set> list = new List<Set>();
			
			foreach( Set set in this.sets )
			{
				RSetObject obj = set.FindExact(key);
				if( obj != null && obj is Set )
				{
					list.Add((Set) obj);
				}
			}
			
			return list.ToArray();
		}
		 		
		public string ToJson()
		{
			StringBuilder json = new StringBuilder();
			json.Append("{\"").Append(RSet.Name).Append("\":");
			
			if( this.sets.Count > 0 )
			{
				json.Append('{');
				
				// Group all sets by their first key name.  This allows us easily
				// generate a JSON object that has an array collection.
				Dictionary<string, List<Set>> groupedSets = this.GroupSetsByName(this.sets);
	
				// Counters count down so that a comma goes between items, never after the last
				// one.
				int totalArrays = groupedSets.Count;
				foreach(KeyValuePair<string, List<Set>> pair in groupedSets)
				{
					string key = pair.Key;
					int totalSets = pair.Value.Count;
					
					// Group keys are not passed through Escape, so a key holding a quote or a
					// backslash gives invalid JSON.
					json.Append("\"" + key + "\":[");
					
					foreach(Set set in pair.Value)
					{
						json.Append('{');
						json.Append( set.ToJson(true) );
						json.Append('}');
						
						if( --totalSets > 0 )
						{
							json.Append(',');
						}
					}
					
					json.Append(']');
	
					if( --totalArrays > 0 )
					{
						json.Append(',');
					}
				}
				
				json.Append('}');
			}
			else
			{
				// An empty RSet writes {"rvlset":null}; FromJson cannot read that back, since
				// NextObject expects an object there.
				json.Append("null");
			}
			
			json.Append('}');
			return json.ToString();
		}
		
		private Dictionary<string, List<Set>> GroupSetsByName(List<Set> sets)
		{
			Dictionary<string, List<Set>> groupedSets = new Dictionary<string, List<Set>>();
			string key;
			
			foreach(Set set in sets)
			{
				// Throws on an empty Set; every set must have at least one key for ToJson to work.
				key = set.Keys[0]; // get the first key name
				if( !groupedSets.ContainsKey(key) )
				{
					groupedSets.Add(key, new List<Set>());
				}
				
				groupedSets[key].Add(set);
			}
			
			return groupedSets;
		}
		
		public void FromJson(string json)
		{
			if( string.IsNullOrEmpty(json) )
				throw new ArgumentException("JSON string must not be null or empty");
				
			try
			{
				Json.Parser parser = new Json.Parser(json);
				
				Set nextSet;
				while(parser.NextObject(out nextSet))
				{
					this.Add(nextSet);
				}
			}
			catch (Exception ex)
			{
				// Rethrowing this way resets the stack trace to this method.
				throw ex;	
			}
		}
		
		public string ToXml()
		{
			return XmlWrite( new XmlDocument(), XmlWriteType.Normal ).OuterXml;
		}
		
		public override string XmlNodeName
		{
			get { return RSet.Name; }
		}
		
		public override XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt)
		{
			 XmlNode node = doc.CreateElement(this.XmlNodeName);
			 foreach(Set set in this.sets)
			 {
			 	// Only the first child of each set's element is kept, so each Set is expected to
			 	// write a single-key wrapper.
			 	node.AppendChild( set.XmlWrite(doc, wt).FirstChild );
			 }
			 
			 return node;
		}
		
		public override bool XmlRead(XmlNode node)
		{
			// Any child that fails to read stops the whole read; the sets already added before it
			// stay in place.
			if( node.Name.Equals(RSet.Name) && node.HasChildNodes )
			{
				foreach(XmlNode childNode in node.ChildNodes)
				{
					Set set = new Set();
					if( set.XmlRead(childNode) )
					{
						this.Add(set);
					}
					else
					{
						return false;
					}
				}
				
				return true;
			}
			
			return false;
		}
		
		// IEnumerable interface has the following method to be implemented.
		
        public IEnumerator<Set> GetEnumerator()
        {
            return this.sets.GetEnumerator();
        }
        // Explicit interface implementation for System.Collections.IEnumerable.
        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.sets.GetEnumerator();    // Generics-enabled IEnumerator is derived from the non-generics-enabled version
        }

		public override object Clone()
		{
			RSet rSet = new RSet();
			foreach(Set set in sets)
				rSet.Add( (Set) set.Clone() );
			return rSet;
		}
	}
}
