using System;
using System.Collections.Generic;

namespace System
{
	public static class EnumExtensions
	{
		static Dictionary<Type, int> CachedSizes = new Dictionary<Type, int>();
		public static bool ContainsFlag(this Enum Enum, Enum Value)
		{
			// Convert reads an enum of any underlying type as long.
			var FlagBits = Convert.ToInt64(Value);
			// A zero Value always counts as contained.
			return (Convert.ToInt64(Enum) & FlagBits) == FlagBits;
		}
		public static T RemoveFlag<T>(this T Enum, T Value)
			where T : struct,IConvertible, IFormattable, IComparable
		{
			return (T)System.Enum.ToObject(typeof(T), Convert.ToInt64(Enum) & ~Convert.ToInt64(Value));
		}
		public static string ToReadableLowercaseString(this Enum Enum)
		{
			// Flag names are joined by ", ", so Read | Write becomes "read write". A value named
			// None becomes empty.
			var EnumString = Enum.ToString().ToLower().Replace(" | ", " ").Replace(", ", " ");
			return EnumString == "none" ? "" : EnumString;
		}

		public static ArraySegment<T> GetSetFlags<T>(this Enum Enum)
			where T:struct,IConvertible, IFormattable, IComparable
		{
			var Type = typeof(T);
			int Size;
			// The value count of T caps the buffer, which assumes each set bit maps to a distinct
			// member. The cache dictionary is not locked.
			if (!CachedSizes.TryGetValue(Type, out Size))
			{
				Size = System.Enum.GetValues(Type).Length;
				CachedSizes.Add(Type, Size);
			}
			int ArraySize = 0;
			var Bits = Convert.ToInt64(Enum);
			//if the highest bit set is bit k, there are k + 1 bits to look through (bits 0 to k, inclusive).
			int Length;
			if (Bits == 0)
				Length = 0;
			else
			{
				// For example, Bits = 8 gives log 3, so it returns 2L << 2 = 8 alone. Bits = 1 gives
				// log 0, skips that path, and falls to the bit-0 check.
				var dlength = Math.Log((double)Bits, 2);
				//if a power of two is passed in, log gives an integer,
				//and only that one bit in the number is needed.
				if (dlength != 0 && dlength == Math.Truncate(dlength))
					return new ArraySegment<T>(new[] { (T)System.Enum.ToObject(Type, 2L << (int)(dlength - 1)) }, 0, 1);

				// For example, Bits = 6 gives log about 2.58, so Length = 3 and the loop tests 2, 4
				// and 8.
				Length = (int)dlength + 1;
			}
			var Buffer = new T[Size];
			if ((Bits & 1L) == 1L)
				Buffer[ArraySize++] = (T)System.Enum.ToObject(Type, 1L);
			for (int i = 0; i < Length; i++)
			{
				// 2L << i starts at bit 1. Bit 0 is handled by the check above the loop.
				long Flag = 2L << i;
				if ((Bits & Flag) == Flag)
					Buffer[ArraySize++] = (T)System.Enum.ToObject(Type, Flag);
			}
			return new ArraySegment<T>(Buffer, 0, ArraySize);
		}

	}
}
