using System;
using System.Collections.Generic;

namespace DALRORO.AssemblyInjector.Engine.Common
{
    /// <summary>
    /// List of file-names used with the MetaData class
    /// </summary>
    public class ExcludeFileList : List<string>, IComparable<ExcludeFileList>
    {
        #region Constructors

        /// <summary>
        /// Default constructor
        /// </summary>
        public ExcludeFileList()
            : base()
        {
        }

        #endregion

        #region Methods
        
        /// <summary>
        /// Compares this instance with another, return 0 if they are equal, otherwise a value that indicates the relative order.
        /// </summary>
        /// <param name="other">Other instance</param>
        /// <returns>0 if this is equal to sequence, -1, if A is smaller than sequence, otherwise 1</returns>
        public int CompareTo(ExcludeFileList other)
        {
            // Compare the number of item first
            // Lists of different sizes are never equal, so the count alone orders them and the
            // element comparison below can assume equal lengths.
            int r = Count.CompareTo(other.Count);
            if (r != 0)
                return r;

            // Now, copy and sort the list of values for checking equality
            string[] v1 = new string[Count];
            string[] v2 = new string[Count];
            CopyTo(v1);
            other.CopyTo(v2);
            // Sorting copies makes the comparison order-insensitive: ["b","a"] and ["a","b"]
            // compare as 0, while neither list itself is reordered.
            Array.Sort(v1);
            Array.Sort(v2);

            // Now, we can simply compare each of the sorted values
            for (int i = 0; i < Count; ++i)
            {
                // A null entry in this list throws here; a null in the other list sorts first and
                // compares as greater than any non-null string.
                r = v1[i].CompareTo(v2[i]);
                if (r != 0)
                    return r;
            }

            // If we get this far, then they are equal
            return 0;
        }

        /// <summary>
        /// Compares if two instances are equal
        /// </summary>
        /// <param name="obj">Other instance of same type</param>
        /// <returns>True if the instances are equal</returns>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;
            // Objects of another type fall back to reference equality, which is always false for a
            // different object.
            if (!(obj is ExcludeFileList))
                return base.Equals(obj);

            // Then the IComparable<ExcludeFileList> version
            ExcludeFileList other = obj as ExcludeFileList;
            return CompareTo(other) == 0;
        }

        /// <summary>
        /// Clones this instance
        /// </summary>
        /// <returns>A copy of this list</returns>
        public ExcludeFileList Clone()
        {
            // Only the list is copied; the strings are shared, which is enough because strings are
            // immutable.
            ExcludeFileList clone = new ExcludeFileList();
            foreach (string item in this)
            {
                clone.Add(item);
            }
            return clone;
        }

        /// <summary>
        /// Provides a hash-code for this instance
        /// </summary>
        /// <returns>Hash-code</returns>
        public override int GetHashCode()
        {
            // Combined without regard to order and with the comparison CompareTo uses, so equal
            // lists hash alike.
            int hash = Count;
            foreach (string item in this)
                hash ^= item == null ? 0 : StringComparer.CurrentCulture.GetHashCode(item);
            return hash;
        }

        #endregion
    }
}
