/*
 * Builds dictionaries from key/value sequences, inverts a mapping so values become keys, and wraps
 * values into Pair or KeyValuePair instances; the params overload routes its array through the
 * sequence overload.
 */
using System.Collections;
using System.Collections.Generic;

namespace Privitix.Collections
{
    /// <summary>
    /// Generic collection factory.
    /// </summary>
    public static class Factory
    {
	public static Dictionary<K, V> CreateDict<K, V>(IEnumerable<KeyValuePair<K, V>> data)
        {
            var dict = new Dictionary<K, V>();

            foreach (KeyValuePair<K, V> kvp in data)
            {
		// Add throws when a key repeats, so input with duplicate keys fails rather than keeping
		// the last value.
		dict.Add(kvp.Key, kvp.Value);
            }

            return dict;
        }

        public static Dictionary<K, V> CreateDict<K, V>(params KeyValuePair<K, V>[] data)
	{
            return CreateDict(View.Literal(data));
	}

	public static Dictionary<V, K> InvertDictionary<K, V>(IEnumerable<KeyValuePair<K, V>> dictionary)
        {
            var dict = new Dictionary<V, K>();

            foreach (KeyValuePair<K, V> kvp in dictionary)
            {
		// Values become keys here, so {a:1, b:1} throws on the second entry.
		dict.Add(kvp.Value, kvp.Key);
            }

            return dict;
	}

        #region Pair
        public static Pair<T0, T1> MakePair<T0, T1>(T0 a, T1 b)
        {
            return new Pair<T0, T1>(a, b);
        }
        #endregion

        #region KeyValuePair
        public static KeyValuePair<K, V> MakeKeyValue<K, V>(K key, V value)
        {
            return new KeyValuePair<K, V>(key, value);
        }
        #endregion

    }
}
