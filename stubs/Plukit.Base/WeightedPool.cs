// Stands in for Plukit.Base.WeightedPool<T> (the maker's base library): a fixed set of entries,
// each with a weight; Pick draws one with a chance proportional to its weight.
// Written from the callers in src/.
using System;
using System.Collections.Generic;

namespace Plukit.Base
{
	public class WeightedPool<T>
	{
		private readonly List<T> _entries = new List<T>();
		private readonly List<double> _cumulative = new List<double>();
		private double _total;

		public WeightedPool(IEnumerable<KeyValuePair<T, float>> entries)
		{
			foreach (var entry in entries) {
				if (entry.Value <= 0) continue;
				_total += entry.Value;
				_entries.Add(entry.Key);
				_cumulative.Add(_total);
			}
		}

		/// <summary>An entry chosen by weight; default(T) when the pool is empty.</summary>
		public T Pick(DeterministicRandom random)
		{
			if (_entries.Count == 0) return default(T);
			double need = random.NextDouble() * _total;
			int index = _cumulative.BinarySearch(need);
			if (index < 0) index = ~index;
			else index++;
			if (index >= _entries.Count) index = _entries.Count - 1;
			return _entries[index];
		}

		public IEnumerable<T> Entries()
		{
			return _entries;
		}
	}
}
