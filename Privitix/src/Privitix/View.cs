using System;
using System.Collections;
using System.Collections.Generic;
using Privitix.Functional;
using Privitix.Collections;

namespace Privitix {
	/**	\ingroup Control Lazy evaluation that provides readonly access to
		an underlying data range by means of a set of non-destructive filter
		operations. */
	public static class View {
		/**	Creates a lazy filtering view of \p range.
			\param range	Non-null range over which to create a filtering
				view.
			\param pred		Predicate through which to filter \p range.
			\retval filterView Enumerable range of elements from \p range
				for which \p pred returned <tt>true</tt>.
			Lazily retrieves elements from \p range and passes them through
			\p pred.  Returns new view with only elements for which \p pred
			returned <tt>true</tt>.
		*/
		public static IEnumerable<T> Filter<T>(IEnumerable <T> range, UnaryPredicate <T> pred) {
		   foreach(var elem in range)
		      if (pred(elem))
		         yield return elem;
		}
		/**	Creates a lazy mapping view of \p range.
			\param range	Non-null range over which to create a filtering
				view.
			\param map		Function through which to map the elements of
				\p range.
			\retval	mapView Enumerable range of elements from \p range
				passed through mapping function \p map.
			Lazily retrieves elements from \p range and passes them through
			\p map.  Returns new view with elements from \p range transformed
			by \p map.
		*/
		public static IEnumerable <Tout> Map <T,Tout> (
			IEnumerable <T> range, UnaryFunction <T,Tout> map)
		{
		   // These checks sit inside an iterator, so they run only when enumeration starts with
		   // the first MoveNext(), not when Map is called.
		   if (range == null)
		      throw new ArgumentNullException("range", "range is null.");
		   if (map == null)
		      throw new ArgumentNullException("map", "map is null.");

		   foreach(var elem in range)
		      yield return map(elem);
		}

		/**	Creates a lazy view of an arrayRange.  An arrayRange defines
			a range, but does not include its upper (startIndex + count)
			index.
			\param data		List over which to create range.
			\param startIndex Starting index at which range will start.
			\param count		Length of range.
			\retval arrayRange Enumerable lazy view of arrayRange in \p data.
		*/
		public static IEnumerable <T> ArrayRange <T> (
		        IList <T> data, int startIndex, int count) {
		   // A count of zero or less yields nothing. Indices are checked only as each element is
		   // read. For example, with 5 elements and startIndex 2, the shorter overload passes
		   // count 3 and yields indices 2, 3 and 4.
		   for(int i=0; i<count; ++i)
		      yield return data[startIndex+i];
		}
		//!	Lazy arrayRange from \p startIndex to end of \p data.
		public static IEnumerable <T> ArrayRange <T> (
			IList <T> data, int startIndex)
		{ return ArrayRange(data, startIndex, data.Count-startIndex); }

		/**	Lazily joins together all ranges in \p ranges.
			\param ranges	Range of ranges to join together.
			\retval joinView View result of joining all ranges.
			Lazily spans a range of ranges and the overall range from
			the first to last element in all the ranges.  \p ranges
			is iterated over until \p joinView's MoveNext().  Every
			time the MoveNext() on \p joinView is invoked, the internal
			iteration over \p ranges iterates over all elements in that
			element of \p ranges.  Thus, for N ranges in \p ranges and
			M elements across those ranges, MoveNext() on \p joinView
			will invoke MoveNext() on \p ranges (at most) N times and
			the MoveNext()/GetEnumerator()/Current members of \p ranges
			(at most) M times each.
		*/
		public static IEnumerable <T> Join <T> (params IEnumerable <T>[] ranges) {
		   foreach(IEnumerable <T> range in ranges)
		      foreach(T elem in range)
		         yield return elem;
		}

		//!	@copydoc Join(params IEnumerable <T>[])
		public static IEnumerable<T> Flatten <T> (
			IEnumerable <IEnumerable <T>> enumerables) {
		   foreach(IEnumerable <T> internalEnum in enumerables)
		      foreach(T elem in internalEnum)
		         yield return elem;
		}

		/**	Joins two ranges such that the Current property of the
			returned enumerator is the Pair of elements corresponding
			to the Current values of each individual input range.
			That is, <tt>result.Current == new Pair(range0.Current, range1.Current)</tt>
			where \p result is the result of Zip(range0, range1) and all Current values are
			valid.
			\param range0	First range on which to invoke MoveNext().
			\param range1	Second range on which to invoke MoveNext().
			\retval	joinedRanges Joined ranges of range0 and range1 generated
				by iterating over range0 and range1 simoultaneously.
		*/
		public static IEnumerable <Pair <T0, T1>> Zip <T0,T1>(
				IEnumerable <T0> range0, IEnumerable <T1> range1) {
		   // enumerator0 advances first, so when range1 ends first, range0 has already moved one
		   // element further. Enumeration stops at the shorter range, which lets an endless
		   // Constant be paired with a finite range.
		   using(var enumerator0 = range0.GetEnumerator())
		   using(var enumerator1 = range1.GetEnumerator())
		      while(enumerator0.MoveNext() && enumerator1.MoveNext())
		         yield return Factory.MakePair(enumerator0.Current, enumerator1.Current);
		}

      //!	Lazy persistent reversal of \p list.
      public static IEnumerable <T> Reverse <T> (IList <T> list) {
         // Count is read once, when enumeration starts. Each element is read from the list as it
         // is reached, so later changes to the list show up in the remaining elements.
         for(int iter = list.Count - 1; iter >= 0; --iter)
            yield return list[iter];
      }

		//!	Lazily cast all objects of \p objList as type T.
		public static IEnumerable <T> Downcast <T> (IEnumerable objList) {
			// A failed cast throws at the offending element, not when the view is created.
			foreach(object obj in objList)
		      yield return (T) obj;
		}

		//!	Enumerable range that provides no elements.
		public static IEnumerable <T> Empty <T>() { yield break; }

		//!	Indefinite, repeated value (usable in Zip).
		public static IEnumerable <T> Constant <T> (T value)
		   { while(true) yield return value; }
		//!	Repeatedly yields \p value \p count times (usable in Zip).
		public static IEnumerable <T> Constant <T> (T value, int count)
		{ for(int i=0; i<count; ++i) yield return value; }

		//!	Wraps \p e in an equivalent IEnumerable <T>.
		public static IEnumerable <T> EnumeratorView <T> (IEnumerator <T> e)
		{ while(e.MoveNext()) yield return e.Current; }

		//!	Lazily wrap \p collection as an IEnumerable <T>.
		public static IEnumerable <T> WrapEnumerable <T> (
				IEnumerable <T> collection) {
		   // The result is an iterator object, so callers cannot cast it back to the underlying
		   // collection.
		   using(IEnumerator <T> iter = collection.GetEnumerator())
		      while(iter.MoveNext()) yield return iter.Current;
		}

		//!	Evaluates to <tt>true</tt> if \p range is empty (no elements).
		public static Boolean IsEmpty(IEnumerable range)
		{
		   // The enumerator is disposed, so an iterator's finally blocks run.
		   IEnumerator e = range.GetEnumerator();
		   try { return !e.MoveNext(); }
		   finally { if (e is IDisposable) ((IDisposable) e).Dispose(); }
		}
		
		//!	Returns the number of elements encapsulated by \p range.
		public static Int32 NumElements (IEnumerable range) {
		   // An ICollection reports its Count without being enumerated. Any other range is walked
		   // to the end, so an endless range never returns.
		   if (range is ICollection) return ((ICollection) range).Count;
		   else {
		      Int32 count = 0;
		      foreach(object obj in range) ++count;
		         return count;
		   }
		}

		//!	Yields an infinite cycle of elements from \p range.
		public static IEnumerable <T> Circular <T>(IEnumerable <T> range) {
		   // Without this check an empty range would loop forever without yielding. The range is
		   // enumerated once more here and again on every cycle, so it must be re-enumerable.
		   if (View.IsEmpty(range)) yield break;
		   while(true)
		      foreach (T elem in range)
		         yield return elem;
		}

		//!	Yields only elements not yielded before from \p range.
		public static IEnumerable <T> Unique <T> (IEnumerable <T> range) {
		   return Unique(range, delegate(T lhs, T rhs) { return lhs.Equals(rhs); });
		}

		/**	Yields only the elements from \p range for which the provided
			comparator returns <tt>false</tt> for all elements yielded
			before the current one.
		*/
		public static IEnumerable <T> Unique <T> (
				IEnumerable <T> range, BinaryPredicate <T,T> cmp) {
			using(IEnumerator <T> e = range.GetEnumerator()) {
         if(!e.MoveNext()) yield break;

		   // When the source runs out inside the skip loop, hasNext turns false, but the pending
		   // compElem is still yielded before the loop ends.
		   Boolean hasNext = true;
		   while(hasNext) {
		      // Only the most recent kept element is compared, so only consecutive matches are
		      // dropped. For 1,1,2,1 this yields 1,2,1.
		      T compElem = e.Current;
		      while((hasNext = e.MoveNext()) && cmp(compElem, e.Current)) ;
		      yield return compElem;
		   }}
		}

		//!	Lazily yields elements of \p range until \p pred returns <tt>true</tt>.
		public static IEnumerable <T> ViewUntil <T>
		(IEnumerable <T> range, UnaryPredicate <T> pred) {
		   using(var e = range.GetEnumerator()) {
		      while(e.MoveNext()) {
		         T curr = e.Current;
		         // The element that satisfies pred is consumed but not yielded.
		         if (pred(curr)) yield break;
		         yield return curr;
		   }}
		}

		//!	Yields an infinite sequence of integer values starting from zero.
		public static IEnumerable <int> Count () { return Count(0); }

		//!	Lazily yields integers from range [\p start, \p stop).
		public static IEnumerable <int> Count (int start, int stop)
		   { for(int i=start; i<stop; ++i) yield return i; }

		//!	Yields an infinite sequence of numbers starting from \p start.
		public static IEnumerable <int> Count (int start)
		   { while (true) yield return start++; }

		/**	Applies a unary transform to each element of a lazily-evaluated
			collection without affecting the contents of the underlying
			collection.
			\param range		Range to apply an inspect to without modifying.
			\param inspector	UnaryFunction <T, R> to apply to each element of range.
			\return				Unmodified elements of \p range.
		*/
		public static IEnumerable <T> Peek <T,R>(
				IEnumerable <T> range, UnaryFunction <T,R> inspector) {
         // inspector runs again on each enumeration, just before each element is handed out, and
         // its result is discarded.
         foreach(T elem in range) { inspector(elem); yield return elem; }
		}

		//!	Lazy implementation of permutation mapping.
		public static IEnumerable <T> Permutation <T>(
				IList <T> list, IEnumerable <int> remapIndices) {
		   // Indices may repeat or be left out. An out-of-range index throws only when it is
		   // reached.
		   foreach(int iter in remapIndices) yield return list[iter];
		}

		//!	Lazily binds a fixed \p items to an enuemrable of T.
		public static IEnumerable <T> Literal <T> (params T[] items)
		{ foreach(T elem in items) yield return elem; }

		//!	Retrieves the first element of an enumerable range.
		public static Boolean GetFirstElement<T>(
				IEnumerable <T> range, out T firstElem) {
				// Returning from inside foreach still disposes the enumerator.
				foreach (T elem in range) {
					firstElem = elem;
					return true;
				}

				firstElem = default(T);
				return false;
		}

		/**	Returns either an empty enumerable (if \p range is empty) or
			an enumerable with a sole element (the first element of
			\p range).
		*/
		public static IEnumerable <T> FirstElement <T>(IEnumerable <T> range) {
         foreach(T elem in range) {
            yield return elem;
            // Stopping here means the rest of the range is never read, so this works on endless
            // ranges.
            yield break;
         }
		}

		/**	Advances \p e by \p numSteps iterations of MoveNext().
		\param e	Enumerator to advance.
		\param numSteps	Number of times to advance MoveNext().
		Advances \p e by \p numSteps, returning \p e.
		Convenience routine to avoid statement syntax (also available in
		Hindley-Milner lexical context).
		*/
		public static IEnumerator <T> Advance <T> (
				IEnumerator <T> e, int numSteps) {
		   // MoveNext()'s result is ignored, so stepping past the end simply leaves e at its end.
		   // A numSteps of zero or less does nothing, and 3 gives exactly three calls.
		   while(numSteps-- > 0)
		      e.MoveNext();
		   return e;
		}

		//!	Advances \p e until MoveNext() yields <tt>false</tt>.
		public static void Exhaust(IEnumerator e) {
		   while(e.MoveNext()) ;
		}
		//!	Creates an array containing the contents of \p range.
		public static T[] ToArray <T> (IEnumerable <T> range)
		{ return (new List<T>(range)).ToArray(); }

	};
}
