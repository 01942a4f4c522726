/*
 * Holds a zero-based index below Max (4), so 0 to 3; All yields each one in order, and instances
 * compare and hash by index.
 */
using System;
using System.Collections.Generic;

namespace Common
{
	public class TvNumber
	{
		public readonly uint Index;

		public static uint Max()
		{
			return 4u;
		}

		public static IEnumerable<TvNumber> All()
		{
			for (uint i = 0; i < Max(); i++)
			{
				yield return new TvNumber(i);
			}
		}

		public TvNumber(uint value)
		{
			// Every instance therefore holds a valid index; 4 throws here.
			if (value >= Max()) throw new ArgumentOutOfRangeException("value", value, string.Format("value must be less {0}", Max()));
			Index = value;
		}

		public static implicit operator uint(TvNumber tvNumber)
		{
			return tvNumber.Index;
		}

		public override string ToString()
		{
			// Shown one-based: index 0 prints as TV1, index 3 as TV4.
			return string.Format("TV{0}", Index + 1);
		}
		protected bool Equals(TvNumber other)
		{
			return Index == other.Index;
		}

		public override bool Equals(object obj)
		{
			if (ReferenceEquals(null, obj)) return false;
			if (ReferenceEquals(this, obj)) return true;
			// A derived instance never equals a base one with the same index.
			if (obj.GetType() != GetType()) return false;
			return Equals((TvNumber)obj);
		}

		public override int GetHashCode()
		{
			return (int)Index;
		}
	}
}
