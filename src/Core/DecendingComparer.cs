using System;
using System.Collections.Generic;

namespace ValtaBex.Core
{
    /// <summary>
    /// Orders the largest key first, so a SortedList using it runs in descending order.
    /// </summary>
    public class DecendingComparer<T> : IComparer<T> where T : IComparable<T>
    {
        public int Compare(T x, T y)
        {
            return y.CompareTo(x);
        }
    }
}
