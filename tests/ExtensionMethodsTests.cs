/*
 * Tests the ExtensionLibrary sequence helpers on one three-port array: lazy FindAll, Find
 * returning a default on no match, Exist, Count, ConvertAll and Intersect.
 */
using System.Collections.Generic;
using ExtensionLibrary;
using Xunit;

namespace Tests
{
    public class ExtensionMethodsTests
    {
        private static readonly string[] Ports = { "COM1", "COM2", "COM10" };

        [Fact]
        public void QueriesRunThePredicate()
        {
            var calls = 0;
            // FindAll is deferred: the predicate runs zero times until ToArray enumerates, then
            // once for each of the three elements.
            var found = ExtensionMethods.FindAll(Ports, p => { calls++; return p.Length == 4; });
            Assert.Equal(0, calls);
            Assert.Equal(new[] { "COM1", "COM2" }, ExtensionMethods.ToArray(found));
            Assert.Equal(3, calls);

            Assert.Equal("COM2", ExtensionMethods.Find(Ports, p => p.EndsWith("2")));
            Assert.Null(ExtensionMethods.Find(Ports, p => p == "COM3"));
            // With no match on a value type, Find returns default, which is 0.
            Assert.Equal(0, ExtensionMethods.Find(new[] { 1, 2 }, i => i > 5));
            Assert.True(ExtensionMethods.Exist(Ports, p => p == "COM10"));
            Assert.False(ExtensionMethods.Exist(Ports, p => p == "COM3"));
            Assert.Equal(3, ExtensionMethods.Count(Ports));
        }

        [Fact]
        public void ConvertsSequences()
        {
            // Without a selector, ConvertAll only changes the element type.
            IEnumerable<object> objects = ExtensionMethods.ConvertAll<string, object>(Ports);
            Assert.Equal(Ports, ExtensionMethods.ToArray(objects));
            var lengths = ExtensionMethods.ConvertAll<string, int>(Ports, p => p.Length);
            Assert.Equal(new[] { 4, 4, 5 }, ExtensionMethods.ToArray(lengths));
        }

        [Fact]
        public void IntersectKeepsRepeatsOfAAndAppliesThePredicate()
        {
            // Intersect keeps a's order and its repeated 2s; the predicate then leaves only 3, the
            // one value above 2.
            var a = new[] { 1, 2, 2, 3, 4 };
            var b = new[] { 2, 3, 5 };
            Assert.Equal(new[] { 2, 2, 3 }, ExtensionMethods.ToArray(ExtensionMethods.Intersect(a, b)));
            Assert.Equal(new[] { 3 }, ExtensionMethods.ToArray(ExtensionMethods.Intersect(a, b, i => i > 2)));
        }
    }
}
