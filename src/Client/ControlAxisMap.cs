/*
 * Stores one value per ControlAxis in two parallel arrays, a value slot and a presence flag, both
 * indexed by the axis cast to int. Add, the indexer and the struct enumerator all share those
 * arrays.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Dornenor.Logic;

namespace Dornenor.Client
{
	/// <summary>
	/// A map keyed by ControlAxis, held in arrays indexed by the axis value (the values run
	/// 0..n-1), so lookups and walks allocate nothing. Walks go in axis order and see only the
	/// axes that were added.
	/// </summary>
	public sealed class ControlAxisMap<T> : IEnumerable<KeyValuePair<ControlAxis, T>>
	{
		private readonly T[] _values = new T[ControlAxisHelper.Values.Length];
		private readonly bool[] _present = new bool[ControlAxisHelper.Values.Length];

		public void Add(ControlAxis axis, T value)
		{
			// Add refuses a second value for the same axis; the indexer setter overwrites instead.
			if (_present[(int)axis])
				throw new ArgumentException("Axis already added: " + ControlAxisHelper.AsString(axis));
			_present[(int)axis] = true;
			_values[(int)axis] = value;
		}

		public T this[ControlAxis axis]
		{
			get
			{
				// The presence flag, not the stored value, decides absence, so a present null or
				// default value is still returned.
				if (!_present[(int)axis])
					throw new KeyNotFoundException(ControlAxisHelper.AsString(axis));
				return _values[(int)axis];
			}
			set
			{
				_present[(int)axis] = true;
				_values[(int)axis] = value;
			}
		}

		/// <summary>
		/// Returning the struct lets foreach on this class avoid boxing; the interface versions
		/// below box it.
		/// </summary>
		public Enumerator GetEnumerator()
		{
			return new Enumerator(this);
		}

		IEnumerator<KeyValuePair<ControlAxis, T>> IEnumerable<KeyValuePair<ControlAxis, T>>.GetEnumerator()
		{
			return GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		public struct Enumerator : IEnumerator<KeyValuePair<ControlAxis, T>>
		{
			private readonly ControlAxisMap<T> _map;
			private int _index;

			internal Enumerator(ControlAxisMap<T> map)
			{
				_map = map;
				_index = -1;
			}

			public KeyValuePair<ControlAxis, T> Current
			{
				get { return new KeyValuePair<ControlAxis, T>((ControlAxis)_index, _map._values[_index]); }
			}

			object IEnumerator.Current
			{
				get { return Current; }
			}

			public bool MoveNext()
			{
				// Starting from -1, absent slots are skipped: with only axes 1 and 3 present,
				// calls return true at 1, then 3, then false.
				while (++_index < _map._values.Length)
				{
					if (_map._present[_index])
						return true;
				}
				return false;
			}

			public void Reset()
			{
				_index = -1;
			}

			public void Dispose()
			{
			}
		}
	}
}
