/*
 * Adds items one at a time through Add, so an ObservableCollection raises one change notification
 * per item; a null items sequence throws ArgumentNullException before anything is added.
 */
using System;
using System.Collections.Generic;

namespace Sage.PL.RMK.ApplicationLayer.Helpers
{
    public static class ObservableCollectionHelper
    {
        public static void AddRange<T>(this ICollection<T> collection, IEnumerable<T> items)
        {
            if (items == null)
            {
                throw new ArgumentNullException(nameof(items));
            }

            foreach (T item in items)
            {
                collection.Add(item);
            }
        }
    }
}
