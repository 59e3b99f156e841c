using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Privitix.Collections
{
    /// <summary>
    /// Helper methods for enumerables
    /// </summary>
	public static class Enumerable
    {
        public static Dictionary<TKey, TValue> EnumerableKeyValToDict<TKey, TValue>(IEnumerable<KeyValuePair<TKey, TValue>> range)
        {
            var dict = new Dictionary<TKey, TValue>();

            foreach (KeyValuePair<TKey, TValue> item in range)
                dict.Add(item.Key, item.Value);

            return dict;
        }
        
        public static T[] GetEnumeration<T>(T values)
        {
            int[] enumeration = (int[])Enum.GetValues(typeof(T));
            T[] Ts = new T[enumeration.Length];

            for (int i = 0; i < enumeration.Length; ++i )
            {
                Ts[i] = (T)Enum.ToObject(typeof(T), enumeration[i]);
            }

            return Ts;
        }

        /// <summary>
        /// Enumerate all enumerables in the array
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="arrEnums"></param>
        /// <returns></returns>
        public static IEnumerable<T> ForEachAll<T>(IEnumerable<T>[] arrEnums)
        {
            foreach(IEnumerable<T> enums in arrEnums)
            {
                foreach(T item in enums)
                {
                    yield return item;
                }
            }
        }

        /// <summary>
        /// Enumerate all enumerables in the array
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="arrEnums"></param>
        /// <returns></returns>
        [Obsolete("Typo in method name")]
        public static IEnumerable<T> ForeEachAll<T>(IEnumerable[] arrEnums)
		{
			return Enumerable.ForEachAll<T>(arrEnums);
		}

        /// <summary>
        /// Enumerate all enumerables in the array
        /// </summary>
        public static IEnumerable<T> ForEachAll<T>(IEnumerable[] arrEnums)
        {
            foreach(IEnumerable enums in arrEnums)
            {
                foreach(T item in enums)
                {
                    yield return item;
                }
            }
        }

        /// <summary>
        /// Returns true if the enumerable has items that matches the predicate
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="enumerable"></param>
        /// <param name="pred"></param>
        /// <returns></returns>
        public static bool Exists<T>(IEnumerable<T> enumerable, Predicate<T> pred)
        {
            foreach(T item in enumerable)
            {
                if(pred(item)) return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the count of the number of items matching the predicate
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="enumerable"></param>
        /// <param name="pred"></param>
        /// <returns></returns>
        public static int Count<T>(IEnumerable<T> enumerable, Predicate<T> pred)
        {
            if(enumerable == null) throw new ArgumentNullException("enumerable");
            if(pred == null) throw new ArgumentNullException("pred");
            
            int count = 0;
            foreach(T item in enumerable)
            {
                if(pred(item)) ++count;
            }

            return count;  
        }

        public static int Count<T>(IEnumerable<T> enumerable)
        {
            return Count<T>(enumerable, delegate(T a) { return true; });
        }

        public static bool IsEmpty<T>(IEnumerable<T> enumerable)
        {
            if (enumerable == null) throw new ArgumentNullException("enumerable");
          
            // Return false if the enumerator MoveNext fails.
            using (IEnumerator<T> itor = enumerable.GetEnumerator())
                if (itor.MoveNext()) return false;

            return true;
        }

        /// <summary>
        /// Returns the first item found that matches the predicate
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="enumerable"></param>
        /// <param name="pred"></param>
        /// <returns></returns>
        public static T FindIf<T>(IEnumerable<T> enumerable, Predicate<T> pred)
        {
            if(enumerable == null) throw new ArgumentNullException("enumerable");
            if(pred == null) throw new ArgumentNullException("pred");
            
            foreach(T item in enumerable)
            {
                if(pred(item)) return item; 
            }

            return default(T);
        }

        public static bool IsNullOrWhiteSpace(IEnumerable<string> enumerable)
        {
            if (enumerable == null || IsEmpty(enumerable))
                return true;

            return null == FindIf(enumerable, delegate(string s)
                {
                    return !(string.IsNullOrEmpty(s) || s.Trim().Length == 0);
                });
          
        }

        /// <summary>
        /// Enumerates all items in the enumerable matching the predicate
        /// </summary>
        public static IEnumerable<T> FindAll<T>(IEnumerable en, Predicate<T> pred)
        {
            if(en == null) throw new ArgumentNullException("en", "en is null.");
            if(pred == null) throw new ArgumentNullException("pred", "pred is null.");

            foreach (T item in en)
            {
                if (pred(item)) yield return item;
            }
        }

        /// <summary>
        /// Enumerates all items in the enumerable matching the predicate
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="en"></param>
        /// <param name="pred"></param>
        /// <returns></returns>
        public static IEnumerable<T> FindAll<T>(IEnumerable<T> en, Predicate<T> pred)
        {
            if(en == null) throw new ArgumentNullException("en", "en is null.");
            if(pred == null) throw new ArgumentNullException("pred", "pred is null.");

            foreach(T item in en)
            {
                if(pred(item)) yield return item;
            }
        }

        public static T First<T>(IEnumerable<T> enumerable)
        {
            if (enumerable == null) throw new ArgumentNullException("enumerable", "enumerable is null.");

            return Enumerable.FindIf(enumerable, delegate(T a) { return true; });
        }

        public static T Last<T>(IEnumerable<T> enumerable)
        {
            if (enumerable == null) throw new ArgumentNullException("enumerable", "enumerable is null.");

            if (enumerable is IList<T>)
            {
                IList<T> list = enumerable as IList<T>;
                if (list.Count > 0)
                {
                    return list[list.Count - 1];
                }
            }

            T last = default(T);
            foreach (T item in enumerable)
            {
                last = item;
            }
            return last;
        }

#if !NETCF20 && !NETCF35
        public static IEnumerable<T> Sort<T>(IEnumerable en, Comparison<T> comparison)
		{
			if(en == null) throw new ArgumentNullException("en", "en is null.");
			if(comparison == null) throw new ArgumentNullException("comparison", "comparison is null.");

			T[] arr = en.Cast<T>().ToArray();
			Array.Sort(arr, comparison);

			return arr;
		}
#endif
    }
}
