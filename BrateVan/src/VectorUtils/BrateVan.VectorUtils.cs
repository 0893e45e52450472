using System;
using BrateVan.Utils;
using System.Collections;

namespace BrateVan.VectorUtils
{  
	/// <summary>
  /// sorted list of unique values
  /// </summary>
  public class SortedIntList {
    /// <summary>
    /// sorted list for storing values
    /// </summary>
		private System.Collections.Generic.SortedList<int, object> list;

		/// <summary>
    /// number of items in the list
    /// </summary>
    /// <value>The number of items that are currently stored in the list</value>
		public int Count { get { return list.Count; } }

    /// <summary>
    /// add default size list
    /// </summary>
    public SortedIntList () {
      list = new System.Collections.Generic.SortedList<int, object>();
    }

    /// <summary>
    /// add specified size list
    /// </summary>
		/// <param name="capacity">Initial size of the list</param>
    public SortedIntList(int capacity) {
			// Capacity only preallocates space; a negative value throws
			// ArgumentOutOfRangeException.
			list = new System.Collections.Generic.SortedList<int, object>(capacity);
		}

    /// <summary>
    /// Add specified value
    /// </summary>
    /// <param name="value">Value to add</param>
    public void Add(int value) {
      // SortedList.Add throws ArgumentException for a key already present, so duplicates are
      // rejected rather than ignored.
      list.Add(value, null);
    }

    /// <summary>
    /// Check if value is already in the list
    /// </summary>
    /// <param name="value">The Value to check</param>
    /// <returns>True if value is in the list else false</returns>
    public bool Contains(int value) {
      return list.ContainsKey(value);
    }

    /// <summary>
    /// Clear the list
    /// </summary>
    public void Clear() {
      list.Clear();
    }

    /// <summary>
    /// Convert list to array of type int
    /// </summary>
    public int[] ToArray() {
      int index = 0;
      int[] arr = new int[Count];
      // Keys enumerate in ascending order, so the array is sorted, e.g. adding 5, 2, 9 yields {2,
      // 5, 9}; an empty list yields an empty array.
      System.Collections.Generic.IEnumerator<int> enumerator = list.Keys.GetEnumerator();
      while (enumerator.MoveNext()) arr[index++] = enumerator.Current;

      return arr;
    }
  }  
  
}
