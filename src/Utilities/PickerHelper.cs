using System;
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Utilities {
	/// <summary>
	/// Bias is mutable state carried between biased picks, so reuse the same entries across calls.
	/// </summary>
	public class WeightedEntry<T> {
		
		private readonly T _value;
		public T Value {
			get {
				return _value;	
			}
		}

		private readonly double _weight;
		public double Weight {
			get {
				return _weight;
			}
		}

		public double Bias;

		public WeightedEntry(T value, double weight) {
			_value = value;
			_weight = weight;
			Bias = 0.0;
		}
	}

	public static class PickerHelper {

		/// <summary>
		/// Pick a random item from a list using weights for pick-ability.  Each time a result
		/// is generated, the pick bias is changed so that the item picked is less likely to be 
		/// picked again, and the items not picked are more likely.
		/// 
		/// This will not pick items with weight &lt; 0.0
		/// </summary>
		public static T PickRandomBiased<T>(this IList<WeightedEntry<T>> list, DeterministicRandom random) {
			var totalBias = 0.0;
			var totalWeight = 0.0;

			foreach (var item in list) {
				if (item.Weight < 0.0) {
					continue;
				}

				// Every eligible entry gains its weight on each call. The picked one then loses
				// the total weight, so the sum of all biases stays constant.
				item.Bias += item.Weight;
				totalWeight += item.Weight;

				if (item.Bias > 0.0) {
					totalBias += item.Bias;
				}
			}

			// Only positive biases are counted toward the range, matching the entries that can be
			// landed on below.
			var pick = random.NextDouble() * totalBias;
			var sum = 0.0;

			foreach (var item in list) {
				if (item.Bias < 0.0 || item.Weight<0.0) {
					continue;
				}

				sum += item.Bias;
				if (sum >= pick) {
					// Example: with weights 1 and 3, picking the second entry turns a bias of 3
					// into 3 - 4 = -1, so it is skipped until it climbs back above 0.
					item.Bias = item.Bias - totalWeight;
					return item.Value;
				}
			}

			// Reached when the list is empty or holds no eligible entry.
			throw new Exception("Failed to pick biased item.");
		}

		/// <summary>
		/// Pick a random item from a list using weights for pick-ability.
		/// This will not pick items with weight &lt; 0.0
		/// </summary>
		public static T PickRandomPure<T>(this IList<WeightedEntry<T>> list, DeterministicRandom random) {
			var totalWeight = 0.0;

			foreach (var item in list) {
				if ( item.Weight < 0.0 ) { 
					continue;
				}
				totalWeight += item.Weight;
			}

			// An entry with weight 0 can still be returned when pick is exactly 0, because sum >=
			// pick then holds for it.
			var pick = random.NextDouble() * totalWeight;

			var sum = 0.0;

			foreach (var item in list) {
				if (item.Weight < 0.0) {
					continue;
				}
				sum += item.Weight;
				if (sum >= pick) {
					return item.Value;
				}
			}
			throw new Exception("Failed to pick item. Weight ended up greater than list.");
		}

		/// <summary>
		/// Pick a random item from a list using weights for pick-ability.  Each time a result
		/// is generated, the pick bias is changed so that the item picked is less likely to be 
		/// picked again, and the items not picked are more likely.
		/// </summary>
		public static T PickRandomBiased<T>(this IList<WeightedEntry<T>> list, DeterministicRandom random, out int index) {
			var totalBias = 0.0;
			var totalWeight = 0.0;

			foreach (var item in list) {
				item.Bias += item.Weight;
				totalWeight += item.Weight;

				if (item.Bias > 0.0) {
					totalBias += item.Bias;
				}
			}

			var pick = random.NextDouble() * totalBias;
			var sum = 0.0;

			for (var i = 0; i < list.Count; ++i) {
				var item = list[i];
				if (item.Bias < 0.0) {
					continue;
				}

				sum += item.Bias;

				if (sum >= pick) {
					item.Bias = item.Bias - totalWeight;
					index = i;
					return item.Value;
				}
			}

			throw new Exception("Failed to pick biased item.");
		}

		/// <summary>
		/// Pick a random item from a list using weights for pick-ability.
		/// </summary>
		public static T PickRandomPure<T>(this IList<WeightedEntry<T>> list, DeterministicRandom random, out int index) {
			var totalWeight = 0.0;

			foreach (var item in list) {
				totalWeight += item.Weight;
			}

			var pick = random.NextDouble() * totalWeight;

			var sum = 0.0;

			for (var i = 0; i < list.Count; ++i) {
				var item = list[i];
				sum += item.Weight;
				if (sum >= pick) {
					index = i;
					return item.Value;
				}
			}
			throw new Exception("Failed to pick item. Weight ended up greater than list.");
		}
	}
}
