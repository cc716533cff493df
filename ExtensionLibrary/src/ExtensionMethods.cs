/*
 * Static helpers that filter, search, convert and count any IEnumerable through predicates and
 * projections typed by the delegates declared here. FindAll, both ConvertAll overloads and
 * Intersect are iterators that do nothing until enumerated; Find, Exist, ToArray and Count walk
 * the source at once.
 */
using System.Collections;
using System.Collections.Generic;

namespace ExtensionLibrary
{
	// Action
	public delegate void Action();
	public delegate void Action<in TIn1, in TIn2>(TIn1 in1, TIn2 in2);
	// Func
	public delegate T Func<out T>();
	public delegate TResult Func<in T, out TResult>(T arg);
	public delegate TResult Func<in TIn1, in TIn2, out TResult>(TIn1 in1, TIn2 in2);
	public delegate TResult Func<in TIn1, in TIn2, in TIn3, out TResult>(TIn1 in1, TIn2 in2, TIn3 in3);

	public sealed class ExtensionMethods
	{
		/// <summary>
		/// Private constructor keeps the class usable only through its static methods.
		/// </summary>
		ExtensionMethods ()
		{
		}
		
		public static IEnumerable<T> FindAll <T> (IEnumerable<T> collection, Func<T, bool> predicate)
		{
			foreach (T o in collection)
				if (predicate (o))
					yield return o;
		}

		public static T Find <T> (IEnumerable<T> collection, Func<T, bool> predicate)
		{
			foreach (T o in collection)
				if (predicate (o))
					return o;
			// No match gives default(T), the same result as a matching null element.
			return default (T);
		}
		
		public static bool Exist <T> (IEnumerable<T> collection, Func<T, bool> predicate)
		{
			foreach (T o in collection)
				if (predicate (o))
					return true;
			return false;
		}
		
		public static T[] ToArray <T> (IEnumerable<T> array)
		{
			return new List<T> (array).ToArray ();
		}
		
		/// <summary>
		/// Tin must be a reference type assignable to Tout, so each item is yielded by implicit
		/// upcast.
		/// </summary>
		public static IEnumerable<Tout> ConvertAll <Tin, Tout> (IEnumerable<Tin> collection) where Tin : class, Tout
		{
			foreach (var item in collection)
				yield return item;
		}

		public static IEnumerable<Tout> ConvertAll <Tin, Tout> (IEnumerable<Tin> collection, Func<Tin, Tout> func)
		{
			foreach (var item in collection)
				yield return func (item);
		}

		public static IEnumerable<T> Intersect <T> (
			IEnumerable<T> a, IEnumerable<T> b, Func<T, bool> predicate = null)
		{
			// b is copied once, then each element of a is looked up by linear IndexOf, so every
			// duplicate in a is yielded.
			List<T> testList = new List<T> (b);
			foreach (T x in a)
				if (testList.IndexOf (x) >= 0
					&& (predicate == null || predicate (x)))
					yield return x;
		}
		
		public static int Count <T> (IEnumerable<T> collection)
		{
			return new List<T> (collection).Count;
		}
	}
}
