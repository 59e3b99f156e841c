/*
 * Checks the Privitix.Collections helpers. View builds lazy sequences that do their work only
 * while enumerated. Enumerable performs eager searches, counts and sorts. Factory and Pair make
 * pairs, key-value pairs and dictionaries. Several tests chain views over unbounded sources such
 * as View.Count() and View.Circular, which shows that each step pulls only as many items as the
 * next step asks for.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Privitix.Collections;
using Xunit;
using Enumerable = Privitix.Collections.Enumerable;

namespace Privitix.Tests
{
    public class CollectionsTests
    {
        enum Color { Red = 1, Green = 5, Blue = 9 }

        [Fact]
        public void ViewChainsLazyOperations()
        {
            // View.Count() has no end, but Zip stops after the three literals, so only 0, 2 and 4
            // are filtered and squared, giving 0, 4 and 16.
            var squares = View.Map(View.Filter(View.Count(), i => i % 2 == 0), i => i * i);
            var pairs = View.ToArray(View.Zip(View.Literal("a", "b", "c"), squares));
            Assert.Equal(new[] { Factory.MakePair("a", 0), Factory.MakePair("b", 4), Factory.MakePair("c", 16) }, pairs);
        }

        [Fact]
        public void ViewDefersWorkUntilEnumerated()
        {
            // A null source throws nothing when the view is built; the check runs on the first
            // MoveNext.
            IEnumerable<int> mapped = View.Map<int, int>(null, i => i);
            Assert.Throws<ArgumentNullException>(() => mapped.GetEnumerator().MoveNext());

            // The cast fails only when enumeration reaches the int 1.
            IEnumerable<string> cast = View.Downcast<string>(new object[] { "a", 1 });
            Assert.Throws<InvalidCastException>(() => View.ToArray(cast));

            var list = new List<int> { 1, 2, 3 };
            // Reverse reads the list when it is enumerated, not when it is built, so the later
            // write of 9 shows up as the last item.
            IEnumerable<int> reversed = View.Reverse(list);
            list[0] = 9;
            Assert.Equal(new[] { 3, 2, 9 }, reversed);

            var inspected = new List<int>();
            // Peek passes each element through unchanged and calls the function once per element,
            // in order; the function's return value does not appear in the output.
            Assert.Equal(new[] { 1, 2 }, View.Peek(View.Literal(1, 2), (int i) => { inspected.Add(i); return 0; }));
            Assert.Equal(new[] { 1, 2 }, inspected);
        }

        [Fact]
        public void ViewCombinesAndSlicesRanges()
        {
            int[] data = { 10, 11, 12, 13, 14 };
            Assert.Equal(new[] { 12, 13, 14 }, View.ArrayRange(data, 2));
            Assert.Empty(View.ArrayRange(data, 2, 0));
            // Permutation picks elements by index, and an index may repeat: 4, 0, 4 gives 14, 10,
            // 14.
            Assert.Equal(new[] { 14, 10, 14 }, View.Permutation(data, View.Literal(4, 0, 4)));
            Assert.Equal(new[] { 1, 2, 3 }, View.Join(View.Literal(1), View.Empty<int>(), View.Literal(2, 3)));
            Assert.Equal(new[] { 1, 2, 3 }, View.Flatten(new[] { View.Literal(1, 2), View.Literal(3) }));
            // Circular repeats 1, 2 without end; zipping it with the five zeros from Constant(0,
            // 5) cuts it off at five items.
            Assert.Equal(new[] { 1, 2, 1, 2, 1 }, View.Map(View.Zip(View.Circular(View.Literal(1, 2)), View.Constant(0, 5)), p => p.First));
            // An empty source gives an empty circle rather than looping forever.
            Assert.Empty(View.Circular(View.Empty<int>()));
            // Count(3, 5) includes 3 and excludes 5.
            Assert.Equal(new[] { 3, 4 }, View.Count(3, 5));
        }

        [Fact]
        public void ZipStopsAtTheShorterRangeAfterAdvancingTheFirst()
        {
            IEnumerator<int> first = View.Literal(1, 2, 3).GetEnumerator();
            // Zip advances the first range before the second. It takes 1, then 2 from the first
            // range, finds "x" already used up on the second round, and stops, so the shared
            // enumerator yields 3 next.
            Assert.Single(View.Zip(View.EnumeratorView(first), View.Literal("x")));
            Assert.True(first.MoveNext());
            Assert.Equal(3, first.Current);
        }

        [Theory]
        [InlineData(new[] { 1, 1, 2, 1 }, new[] { 1, 2, 1 })]
        [InlineData(new[] { 5, 5, 5 }, new[] { 5 })]
        [InlineData(new int[0], new int[0])]
        public void UniqueDropsConsecutiveRepeats(int[] input, int[] expected)
        {
            Assert.Equal(expected, View.Unique(input));
        }

        [Fact]
        public void ViewStopsEarly()
        {
            // The predicate compares the last kept element with the next one. 1 is kept; 2 follows
            // 1 and is dropped; 3 does not follow 1 and is kept; 4 follows 3 and is dropped.
            Assert.Equal(new[] { 1, 3 }, View.Unique(View.Literal(1, 2, 3, 4), (a, b) => b == a + 1));
            // ViewUntil stops before the element that matches, so 2 is not yielded.
            Assert.Equal(new[] { 0, 1 }, View.ViewUntil(View.Count(), i => i == 2));
            // FirstElement takes a single item, so the unbounded Constant(7) ends after one
            // element.
            Assert.Equal(new[] { 7 }, View.FirstElement(View.Constant(7)));
            int firstElem;
            Assert.True(View.GetFirstElement(View.Count(4), out firstElem));
            Assert.Equal(4, firstElem);
            // On an empty range, GetFirstElement returns false and sets the out value to the
            // default, 0.
            Assert.False(View.GetFirstElement(View.Empty<int>(), out firstElem));
            Assert.Equal(0, firstElem);
            // Advance calls MoveNext three times, passing 0 and 1 and landing on 2.
            Assert.Equal(2, View.Advance(View.Count().GetEnumerator(), 3).Current);
            Assert.False(View.Advance(View.Literal(1).GetEnumerator(), 3).MoveNext());
            Assert.True(View.IsEmpty(View.Empty<int>()));
            Assert.Equal(3, View.NumElements(View.Literal(1, 2, 3)));
            // NumElements also counts the items of a non-generic ArrayList.
            Assert.Equal(2, View.NumElements(new ArrayList { 1, 2 }));
            Assert.Equal(new[] { 1, 2 }, View.WrapEnumerable(new List<int> { 1, 2 }));
        }

        [Fact]
        public void FactoryBuildsDictionaries()
        {
            Dictionary<string, int> dict = Factory.CreateDict(Factory.MakeKeyValue("a", 1), Factory.MakeKeyValue("b", 2));
            Assert.Equal(2, dict["b"]);
            Assert.Equal("b", Factory.InvertDictionary(dict)[2]);
            // Duplicate keys throw ArgumentException. So do duplicate values when inverting,
            // because they would become duplicate keys.
            Assert.Throws<ArgumentException>(() => Factory.CreateDict(Factory.MakeKeyValue("a", 1), Factory.MakeKeyValue("a", 2)));
            Assert.Throws<ArgumentException>(() => Factory.InvertDictionary(Factory.CreateDict(Factory.MakeKeyValue("a", 1), Factory.MakeKeyValue("b", 1))));
            Assert.Equal(dict, Enumerable.EnumerableKeyValToDict(dict));
        }

        [Fact]
        public void PairComparesByValue()
        {
            // An int? part and a null second part check that equality and hashing work when a part
            // is null.
            var a = Factory.MakePair<int?, string>(3, null);
            Assert.Equal(Factory.MakePair<int?, string>(3, null), a);
            Assert.Equal(Factory.MakePair<int?, string>(3, null).GetHashCode(), a.GetHashCode());
            Assert.True(a != Factory.MakePair<int?, string>(3, "x"));
            // A Pair<int?, string> and a Pair<int, string> never compare equal, even when they
            // hold the same values.
            Assert.False(a.Equals(Factory.MakePair<int, string>(3, null)));
            Assert.False(a.Equals(null));
            Assert.Equal("Pair: (3, null)", a.ToString());
            Assert.Equal(1, new Dictionary<Pair<int?, string>, int> { { a, 1 } }[Factory.MakePair<int?, string>(3, null)]);
        }

        [Fact]
        public void PairOrdersLexicographically()
        {
            // Ordering compares First, and looks at Second only when First ties.
            Assert.True(Factory.MakePair(1, 9) < Factory.MakePair(2, 0));
            Assert.True(Factory.MakePair(2, 0) < Factory.MakePair(2, 5));
            Assert.True(Factory.MakePair(2, 5) >= Factory.MakePair(2, 5));
            Assert.True(Factory.MakePair(2, 5) > Factory.MakePair(2, 4));
            Assert.False(Factory.MakePair(2, 5) <= Factory.MakePair(2, 4));
            IComparable boxed = Factory.MakePair(1, 1);
            Assert.True(boxed.CompareTo(Factory.MakePair(1, 0)) > 0);
            // The non-generic CompareTo throws ArgumentException for null, and for a Pair with
            // other type arguments, here long.
            Assert.Throws<ArgumentException>(() => boxed.CompareTo(null));
            Assert.Throws<ArgumentException>(() => boxed.CompareTo(Factory.MakePair(1L, 1)));
        }

        [Fact]
        public void EnumerableSearchesAndCounts()
        {
            var words = new List<string> { "ab", "c", "de" };
            Assert.True(Enumerable.Exists(words, s => s == "c"));
            Assert.False(Enumerable.Exists(words, s => s == "x"));
            Assert.Equal(2, Enumerable.Count(words, s => s.Length == 2));
            Assert.Equal(3, Enumerable.Count(View.Literal("a", "b", "c")));
            Assert.Equal("de", Enumerable.FindIf(words, s => s.StartsWith("d")));
            // FindIf returns the default, here null, when nothing matches; Last does the same on
            // an empty list.
            Assert.Null(Enumerable.FindIf(words, s => s == "x"));
            Assert.Equal(new[] { "ab", "de" }, Enumerable.FindAll(words, s => s.Length == 2));
            // The type argument lets FindAll and ForEachAll treat the items of non-generic
            // collections as int.
            Assert.Equal(new[] { 2 }, Enumerable.FindAll<int>(new ArrayList { 1, 2 }, i => i > 1));
            Assert.Equal("ab", Enumerable.First(words));
            Assert.Equal("de", Enumerable.Last(words));
            Assert.Equal("c", Enumerable.Last(View.Literal("a", "c")));
            Assert.Null(Enumerable.Last(new List<string>()));
            Assert.True(Enumerable.IsEmpty(new string[0]));
            Assert.False(Enumerable.IsEmpty(words));
            Assert.Equal(new[] { 1, 2, 3 }, Enumerable.ForEachAll(new[] { View.Literal(1), View.Literal(2, 3) }));
            Assert.Equal(new[] { 1, 2 }, Enumerable.ForEachAll<int>(new IEnumerable[] { new ArrayList { 1 }, new[] { 2 } }));
            // Every member of Color comes back in declaration order, not only Red; the argument
            // only supplies the enum type.
            Assert.Equal(new[] { Color.Red, Color.Green, Color.Blue }, Enumerable.GetEnumeration(Color.Red));
        }

        /// <summary>
        /// IsNullOrWhiteSpace is true when the collection is null or empty, or when every item is
        /// null, empty or white space. It is false as soon as one item holds other text.
        /// </summary>
        [Theory]
        [InlineData(null, true)]
        [InlineData(new string[0], true)]
        [InlineData(new[] { null, "", " \t" }, true)]
        [InlineData(new[] { " ", "x" }, false)]
        public void EnumerableIsNullOrWhiteSpace(string[] strings, bool expected)
        {
            Assert.Equal(expected, Enumerable.IsNullOrWhiteSpace(strings));
        }

        [Fact]
        public void EnumerableSortsACopyOfAnyEnumerableAndChecksArguments()
        {
            int[] data = { 3, 1, 2 };
            // Sort returns a sorted copy, so data still reads 3, 1, 2 afterwards.
            Assert.Equal(new[] { 1, 2, 3 }, Enumerable.Sort<int>(data, (a, b) => a.CompareTo(b)));
            Assert.Equal(new[] { 3, 1, 2 }, data);
            Assert.Equal(new[] { 3, 2, 1 }, Enumerable.Sort<int>(new List<int>(data), (a, b) => b.CompareTo(a)));
            // Unlike View.Map, these eager methods check for null arguments immediately.
            Assert.Throws<ArgumentNullException>(() => Enumerable.Sort<int>(null, (a, b) => 0));
            Assert.Throws<ArgumentNullException>(() => Enumerable.Count<int>(null, i => true));
            Assert.Throws<ArgumentNullException>(() => Enumerable.FindIf(data, null));
            Assert.Throws<ArgumentNullException>(() => Enumerable.IsEmpty<int>(null));
            Assert.Throws<ArgumentNullException>(() => Enumerable.Last<int>(null));
        }
    }
}
