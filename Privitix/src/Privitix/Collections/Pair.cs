using System;
using System.Collections.Generic;
using Privitix.Serialization;

namespace Privitix.Collections
{
    /// <summary>
    /// Pair structure. Actually, this could be considered a termple but
    /// this way is considerably easier to read.
    /// </summary>
    /// <typeparam name="T0">First element type</typeparam>
    /// <typeparam name="T1">Second element type</typeparam>
    [Serialize, Serializable]
    public struct Pair<T0, T1> : IComparable, IComparable<Pair<T0, T1>>
    {
        /// <summary>
        /// The fields stay settable through the properties, so a pair used as a dictionary key must
        /// not be changed while it is stored, or lookups will miss it.
        /// </summary>
        private T0 _first;
        private T1 _second;

        /// <summary>
        /// First element.
        /// </summary>
        [Serialize]
        public T0 First
        {
            get { return _first; }
            set { _first = value; }
        }

        /// <summary>
        /// Second element.
        /// </summary>
        [Serialize]
        public T1 Second
        {
            get { return _second; }
            set { _second = value; }
        }

        /// <summary>
        /// Construct a new pair from the given values.
        /// </summary>
        /// <param name="a">First element.</param>
        /// <param name="b">Second element.</param>
        public Pair(T0 a, T1 b)
        {
            _first = a;
            _second = b;
        }

        /// <summary>
        /// Construct a new pair from another pair.
        /// </summary>
        /// <param name="other">Pair to copy elements from.</param>
        public Pair(Pair<T0, T1> other)
            : this(other.First, other.Second)
        { }

        #region IEquatable implementation
        /// <summary>
        /// Determine if another pair is equal to this one. Two pairs are
        /// considered equal if both the first and second elements are equal.
        /// </summary>
        /// <param name="obj">Pair to compare with this one.</param>
        /// <returns>True if the pairs are equal.</returns>
        public bool Equals(Pair<T0, T1> obj)
        {
            // Default comparers handle null elements and use IEquatable where the element types
            // provide it, so elements are not boxed.
            return EqualityComparer<T0>.Default.Equals(First, obj.First) && EqualityComparer<T1>.Default.Equals(Second, obj.Second);
        }

        /// <summary>
        /// Determine if another object is equal to this one. Two pairs are
        /// considered equal if both the first and second elements are equal.
        /// </summary>
        /// <param name="obj">Object to compare with this one.</param>
        /// <returns>True if the objects are equal.</returns>
        public override bool Equals(object obj)
        {
            // The type test comes before the cast, so a boxed pair of other type arguments gives
            // false instead of throwing.
            return obj != null && obj is Pair<T0, T1> && Equals((Pair<T0, T1>) obj);
        }
        #endregion

        #region IComparable implementation
        /// <summary>
        /// Compares two pairs to determine how they rank in order. Takes
        /// the rank of the two elements of the pairs into account to determine
        /// the order.
        /// </summary>
        /// <param name="other">Pair to compare against</param>
        /// <returns>Negative, zero, or positive.</returns>
        public int CompareTo(Pair<T0, T1> other)
        {
            // Ordering is lexicographic: the first elements decide, and the second elements only
            // break ties. For example, (1, 9) < (2, 0), and (2, 0) < (2, 5).
            int compare = Comparer<T0>.Default.Compare(First, other.First);
            if (compare != 0)
                return compare;

            return Comparer<T1>.Default.Compare(Second, other.Second);
        }

        /// <summary>
        /// The non-generic form accepts only the same closed pair type and throws ArgumentException
        /// for anything else, null included.
        /// </summary>
        int IComparable.CompareTo(object obj)
        {
            if (obj is Pair<T0, T1>)
                return CompareTo((Pair<T0, T1>) obj);
            else
                throw new ArgumentException("CompareTo: incompatible types");
        }
        #endregion

        /// <summary>
        /// Compute the hash code for the pair.
        /// </summary>
        /// <returns>The hash code for the pair.</returns>
        public override int GetHashCode()
        {
	    // A null element gets a fixed constant in place of a hash so null pairs still hash without
	    // throwing. These constants must stay in step with Equals, which treats two nulls as
	    // equal.
	    int hashFirst = (First == null) ? 1642088727 : First.GetHashCode();
	    int hashSecond = (Second == null) ? 428791459 : Second.GetHashCode();

	    // XOR means (a, b) and (b, a) hash alike when both types match, and (x, x) always hashes
	    // to 0. Equal pairs still get equal hashes, which is all dictionaries require.
	    return hashFirst ^ hashSecond;
        }

        /// <summary>
        /// Convert the pair to a string representation. Mostly used for
        /// debugging.
        /// </summary>
        /// <returns>String representation of the pair.</returns>
        public override string ToString()
        {
	    // Null elements print as "null", so the string can be built without throwing. For example,
	    // (3, null) prints as "Pair: (3, null)".
	    return string.Format("Pair: ({0}, {1})",
				 (First == null) ? "null" : First.ToString(),
				 (Second == null) ? "null" : Second.ToString());
        }

        #region Operators
        /// <summary>
        /// Equality operator.
        /// </summary>
        /// <param name="lhs">Left hand side of comparison.</param>
        /// <param name="rhs">Right hand side of comparison.</param>
        /// <returns>True if the two pairs are equal.</returns>
        public static bool operator ==(Pair<T0, T1> lhs, Pair<T0, T1> rhs)
        {
            // Equality goes through Equals, so == and != always agree with Equals and GetHashCode,
            // not with CompareTo. For elements whose comparer and equality differ, a == b can be
            // false while a <= b and a >= b are both true.
            return lhs.Equals(rhs);
        }

        /// <summary>
        /// Inequality operator.
        /// </summary>
        /// <param name="lhs">Left hand side of comparison.</param>
        /// <param name="rhs">Right hand side of comparison.</param>
        /// <returns>True if the two pairs are not equal.</returns>
        public static bool operator !=(Pair<T0, T1> lhs, Pair<T0, T1> rhs)
        {
            return !(lhs == rhs);
        }

        /// <summary>
        /// Less-than operator.
        /// </summary>
        /// <param name="lhs">Left hand side of comparison.</param>
        /// <param name="rhs">Right hand side of comparison.</param>
        /// <returns>True the left hand side is less than the right hand side.</returns>
        public static bool operator <(Pair<T0, T1> lhs, Pair<T0, T1> rhs)
        {
            return lhs.CompareTo(rhs) < 0;
        }

        /// <summary>
        /// Less-than-or-equal operator.
        /// </summary>
        /// <param name="lhs">Left hand side of comparison.</param>
        /// <param name="rhs">Right hand side of comparison.</param>
        /// <returns>True the left hand side is less than or equal to the right hand side.</returns>
        public static bool operator <=(Pair<T0, T1> lhs, Pair<T0, T1> rhs)
        {
            return lhs.CompareTo(rhs) <= 0;
        }

        /// <summary>
        /// Greater-than operator.
        /// </summary>
        /// <param name="lhs">Left hand side of comparison.</param>
        /// <param name="rhs">Right hand side of comparison.</param>
        /// <returns>True the left hand side is greater than the right hand side.</returns>
        public static bool operator >(Pair<T0, T1> lhs, Pair<T0, T1> rhs)
        {
            return lhs.CompareTo(rhs) > 0;
        }

        /// <summary>
        /// Greater-than-or-equal operator.
        /// </summary>
        /// <param name="lhs">Left hand side of comparison.</param>
        /// <param name="rhs">Right hand side of comparison.</param>
        /// <returns>True the left hand side is greater than or equal to the right hand side.</returns>
        public static bool operator >=(Pair<T0, T1> lhs, Pair<T0, T1> rhs)
        {
            return lhs.CompareTo(rhs) >= 0;
        }
        #endregion
    }
}
