/*
 * Adds a ForEach extension that runs an action on each item of any sequence, in enumeration order.
 */
using System;
using System.Collections.Generic;

namespace BusinessLayer.Common.Utils
{
    public static class LinqExtensionMethods
    {
        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (T item in source)
            {                
                action(item);
            }
        }
    }
}
