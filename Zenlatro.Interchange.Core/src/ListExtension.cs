/*
 * Deep-copies a list by calling ICloneable.Clone on each element and returning the results in a
 * new List.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zenlatro.Interchange.Core
{
    public static class ListExtension
    {
        #region Public Methods
        public static IList<T> Clone<T>(this IList<T> listToClone) where T : ICloneable
        {
            // A null element throws here, because Clone is called on every item.
            return listToClone.Select(item => (T)item.Clone()).ToList();
        }
        #endregion
    }
}
