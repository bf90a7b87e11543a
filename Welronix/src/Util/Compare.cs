using System;
using System.Collections.Generic;

namespace Welronix.Util
{
	/// <summary>
	/// Comparison Utility to compare sets of Objects
	/// </summary>
	public class Compare
	{
		/// <summary>
		/// Determine whether or not two IList objects contain the same values
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="list1"></param>
		/// <param name="list2"></param>
		/// <param name="compareSequence"></param>
		/// <returns></returns>
		public static bool ListEquals<T>(IList<T> list1, IList<T> list2, bool compareSequence)
		{
			// Both lists must be non-null, or Count throws.
			if(list1.Count != list2.Count)
			return false;
		
			for(int i = 0; i < list1.Count; i++)
			{
				// In unordered mode each element must occur equally often in both lists. A null
				// element throws in ordered mode.
				if( ( compareSequence && !list1[i].Equals(list2[i]) )
					||
					( !compareSequence && CountOf(list1, list2[i]) != CountOf(list2, list2[i]) )
				)
					return false;
			}
		
			return true;
		}
		
		private static int CountOf<T>(IList<T> list, T item)
		{
			int n = 0;
			foreach(T x in list)
			{
				if(EqualityComparer<T>.Default.Equals(x, item))
					n++;
			}
			return n;
		}
		
		/// <summary>
		/// Unordered Array comparison
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="a"></param>
		/// <param name="b"></param>
		/// <returns></returns>
		public static bool UnorderedEqual<T>(ICollection<T> a, ICollection<T> b)
		{
    		// early exit checks
    		if(a.Count != b.Count)
        		return false;

    		// create the counting dictionary
    		Dictionary<T, int> d = new Dictionary<T, int>();
    		
    		int count;
    		// The dictionary counts how often each element appears in a. A null key makes the
    		// Dictionary throw.
    		foreach(T s in a)
    		{
        		if(d.TryGetValue(s, out count))
            		d[s] = count + 1;
        		else
            		d.Add(s, 1);
    		}

    		// decrement as we go
    		foreach(T s in b)
    		{
        		if(d.TryGetValue(s, out count))
        		{
            		// b has more copies of this element than a.
            		if (count == 0)
                		return false;

            		d[s] = count - 1;
        		}
        		else
					return false;
    		}

    		// verify that all are zero
    		foreach(int value in d.Values)
    		{
        		if(value != 0)
            		return false;
    		}

    		// must be equal!
			return true;
		}
		
		/// <summary>
		/// Compare two pair objects
		/// </summary>
		/// <param name="p1"></param>
		/// <param name="p2"></param>
		/// <returns></returns>
    	public static bool Equals(Collection.Pair<string, object> p1, Collection.Pair<string, object> p2)
    	{
    		bool equal = false;
    		
    		// A null argument gives false.
    		if(p1 != null && p2 != null)
    			equal = p1.Equals(p2);
    		
    		return equal;
    	}
    	
    	/// <summary>
    	/// Compare two arrays of Pair objects
    	/// </summary>
    	/// <param name="a1"></param>
    	/// <param name="a2"></param>
    	/// <returns></returns>
    	public static bool Equals(Collection.Pair<string, object>[] a1, Collection.Pair<string, object>[] a2)
    	{
    		bool equals = false;
    		
    		if(a1 != null && a2 != null && a1.Length == a2.Length)
    		{
    			long hash1 = 0;
    			long hash2 = 0;
    			
    			for(int i = 0; i < a1.Length; ++i)
    			{
    				// Order does not matter; each pair must occur equally often in both arrays.
    				// A null element throws.
    				hash1 += a1[i].GetHashCode();
    				hash2 += a2[i].GetHashCode();
    			}
    			
    			if(hash1 == hash2 && ListEquals(a1, a2, false))
    				equals = true;
    		}
    		
    		return equals;
    	}
    	
    	/// <summary>
    	/// Compare two arrays of Objects
    	/// </summary>
    	/// <param name="a1"></param>
    	/// <param name="a2"></param>
    	/// <returns></returns>
    	public static bool Equals(object[] a1, object[] a2)
    	{
    		bool equals = false;
    		
    		if(a1 != null && a2 != null && a1.Length == a2.Length)
    		{
    			long hash1 = 0;
    			long hash2 = 0;
    			
    			for(int i = 0; i < a1.Length; ++i)
    			{
    				// Element order is ignored, and a null element throws NullReferenceException.
    				hash1 += a1[i].GetHashCode();
    				hash2 += a2[i].GetHashCode();
    			}
    			
    			if(hash1 == hash2 && ListEquals(a1, a2, false))
    				equals = true;
    		}
    		
    		return equals;
    	}
	}
}
