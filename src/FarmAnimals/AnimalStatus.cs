/*
 * Holds a farm animal's condition: health, mood and hunger, plus counters for milk, eggs, poop and
 * wool, each kept between 0 and a limit from Constants. Every Adjust method clamps the new value
 * and raises NeedsStore only when the stored value actually changes. Nothing in this class clears
 * that flag. The predicate methods turn raw numbers into threshold checks, and GetMood folds the
 * mood checks into a Moods value. Store and Restore write and read the same seven blob keys, and
 * both are virtual so subclasses can extend them.
 */
using System;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Expressions;

namespace Dornenor.FarmAnimals {
	public class AnimalStatus {
		public int Health { get; private set; }
		public int Mood { get; private set; }
		public int Hunger { get; private set; }

		public int Milk { get; private set; }
		public int Egg { get; private set; }
		public int Poop { get; private set; }
		public int Wool { get; private set; }

		/// <summary>
		/// Public dirty flag, set by each Adjust method on a real change; neither Restore nor
		/// AssignFrom touches it.
		/// </summary>
		public bool NeedsStore;

		/// <summary>
		/// A new status starts at hunger 1, which is neither hungry (2 or more) nor well fed (0).
		/// Mood starts at 4, which GetMood reports as Normal, health at 5, and every product
		/// counter at 0.
		/// </summary>
		public AnimalStatus() {
			Hunger = 1;
			Mood = 4;
			Health = 5;
		}

		/// <summary>
		/// Adds amount, which may be negative, then clamps the result to 0..FarmAnimalMaxMood; for
		/// example, mood 1 with amount -3 gives -2, which is clamped to 0. If clamping leaves the
		/// value unchanged, as when adding to a mood already at the maximum, NeedsStore keeps its
		/// previous value.
		/// </summary>
		public void AdjustMood(int amount) {
			int newValue = (Mood + amount).Clamp(0, Constants.FarmAnimalMaxMood);
			if (newValue != this.Mood) {
				this.Mood = newValue;
				this.NeedsStore = true;
			}
		}

		public void AdjustHealth(int amount) {
			int newValue = (Health + amount).Clamp(0, Constants.FarmAnimalMaxHealth);
			if (newValue != this.Health) {
				this.Health = newValue;
				this.NeedsStore = true;
			}
		}

		/// <summary>
		/// Higher hunger means hungrier, so feeding passes a negative amount here, as EatingBegin
		/// does with the food's FeedAmount.
		/// </summary>
		public void AdjustHunger(int amount) {
			int newValue = (Hunger + amount).Clamp(0, Constants.FarmAnimalMaxHunger);
			if (newValue != this.Hunger) {
				this.Hunger = newValue;
				this.NeedsStore = true;
			}
		}

		/// <summary>
		/// The product counters follow the same clamp-and-flag pattern with their own maximum, so
		/// once a counter is full, further production is ignored without marking the status dirty.
		/// </summary>
		public void AdjustEggs(int amount) {
			int newValue = (Egg + amount).Clamp(0, Constants.FarmAnimalMaxEggs);
			if (newValue != this.Egg) {
				this.Egg = newValue;
				this.NeedsStore = true;
			}            
		}

		public void AdjustWools(int amount) {
			int newValue = (Wool + amount).Clamp(0, Constants.FarmAnimalMaxWools);
			if (newValue != this.Wool) {
				this.Wool = newValue;
				this.NeedsStore = true;
			}
		}

		public void AdjustMilks(int amount) {
			int newValue = (Milk + amount).Clamp(0, Constants.FarmAnimalMaxMilks);
			if (newValue != this.Milk) {
				this.Milk = newValue;
				this.NeedsStore = true;
			}
		}

		public void AdjustPoops(int amount) {
			int newValue = (Poop + amount).Clamp(0, Constants.FarmAnimalMaxPoops);
			if (newValue != this.Poop) {
				this.Poop = newValue;
				this.NeedsStore = true;
			}
		}

		/// <summary>
		/// Because every adjustment clamps at 0, only a health of exactly 0 counts as unhealthy.
		/// </summary>
		public bool IsHealthy() {
			return Health >= 1;
		}

		public bool IsHungry() {
			return Hunger >= 2;
		}

		public bool IsInHorribleMood() {
			return Mood <= 1;
		}

		public bool IsWellFed() {
			return Hunger <= 0;
		}

		public bool IsInBadMood() {
			return Mood <= 3;
		}

		/// <summary>
		/// Covers the gap between IsInBadMood (up to 3) and IsInGoodMood (6 and up); GetMood does
		/// not call it but reports the same 4-5 range as Normal.
		/// </summary>
		public bool IsInIndifferentMood() {
			return Mood == 4 || Mood == 5;
		}

		public bool IsInGoodMood() {
			return Mood >= 6;
		}

		public bool IsInGreatMood() {
			return Mood >= 10;
		}

		public bool HasWool() {
			return Wool > 0;
		}

		public bool HasMilk() {
			return Milk > 0;
		}

		public bool HasPoop() {
			return Poop > 0;
		}

		public bool HasEgg() {
			return Egg > 0;
		}

		public virtual bool ShouldDespawn() {
			return false;
		}

		/// <summary>
		/// The order of checks matters because the ranges overlap: a mood of 1 also satisfies
		/// IsInBadMood, and 12 also satisfies IsInGoodMood, so the narrower check comes first. The
		/// resulting bands are 0-1 Horrible, 2-3 Bad, 4-5 Normal, 6-9 Good, and 10 and up Great.
		/// </summary>
		public Moods GetMood() {
			if (IsInHorribleMood())
				return Moods.Horrible;
			if (IsInBadMood())
				return Moods.Bad;
			if (IsInGreatMood())
				return Moods.Great;
			if (IsInGoodMood())
				return Moods.Good;
			return Moods.Normal;
		}

		/// <summary>
		/// Values are written as longs under fixed keys that Restore must read back unchanged;
		/// NeedsStore is not cleared here.
		/// </summary>
		public virtual void Store(Blob blob) {
			blob.SetLong("health", Health);
			blob.SetLong("mood", Mood);
			blob.SetLong("hunger", Hunger);

			blob.SetLong("milk", Milk);
			blob.SetLong("egg", Egg);
			blob.SetLong("poop", Poop);
			blob.SetLong("wool", Wool);
		}

		/// <summary>
		/// Missing keys fall back to health 5, mood 2, hunger 2 and 0 for every product; stored
		/// values are cast back to int without clamping.
		/// </summary>
		public virtual void Restore(Blob blob) {
			Health = (int)blob.GetLong("health", 5);
			Mood = (int)blob.GetLong("mood", 2);
			Hunger = (int)blob.GetLong("hunger", 2);

			Milk = (int)blob.GetLong("milk", 0);
			Egg = (int)blob.GetLong("egg", 0);
			Poop = (int)blob.GetLong("poop", 0);
			Wool = (int)blob.GetLong("wool", 0);
		}

		/// <summary>
		/// Delegates to the virtual Store, so a subclass override also shapes the persisted data.
		/// </summary>
		public void StorePersistenceData(Blob blob) {
			Store(blob);
		}

		public void AssignFrom(AnimalStatus other) {
			Health = other.Health;
			Mood = other.Mood;
			Hunger = other.Hunger;

			Milk = other.Milk;
			Egg = other.Egg;
			Poop = other.Poop;
			Wool = other.Wool;
		}

		/// <summary>
		/// Compares only the seven stored values; NeedsStore is ignored, so a dirty status and a
		/// clean one can compare equal.
		/// </summary>
		public bool Same(AnimalStatus other) {
			return Health == other.Health
				&& Mood == other.Mood
				&& Hunger == other.Hunger
				&& Milk == other.Milk
				&& Egg == other.Egg
				&& Poop == other.Poop
				&& Wool == other.Wool;
		}

		/// <summary>
		/// Each obsolete helper below is a fixed-step form of the matching Adjust call; for
		/// example, ProduceEgg equals AdjustEggs(1). The Reduce and Clear variants test the current
		/// value directly instead of clamping.
		/// </summary>
		[Obsolete("Use AdjustEggs() instead.")]
		public void ProduceEgg() {
			int newValue = (Egg + 1).Clamp(0, Constants.FarmAnimalMaxEggs);
			if (newValue != this.Egg) {
				this.Egg = newValue;
				this.NeedsStore = true;
			}            
		}
		[Obsolete("Use AdjustEggs() instead.")]
		public void ReduceEgg() {
			if (Egg > 0) {
				Egg -= 1;
				NeedsStore = true;
			}
		}

		[Obsolete("Use AdjustEggs() instead.")]
		public void ClearEggs() {
			if (Egg != 0) {
				Egg = 0;
				NeedsStore = true;
			}
		}

		[Obsolete("Use AdjustWools() instead.")]
		public void ProduceWool() {
			int newValue = (Wool + 1).Clamp(0, Constants.FarmAnimalMaxWools);
			if (newValue != this.Wool) {
				this.Wool = newValue;
				this.NeedsStore = true;
			}
		}

		[Obsolete("Use AdjustWools() instead.")]
		public void RemoveWool() {
			int newValue = (Wool - 1).Clamp(0, Constants.FarmAnimalMaxWools);
			if (newValue != this.Wool) {
				this.Wool = newValue;
				this.NeedsStore = true;
			}
		}

		[Obsolete("Use AdjustWools() instead.")]
		public void ClearWool() {
			if (Wool != 0) {
				Wool = 0;
				NeedsStore = true;
			}
		}

		[Obsolete("Use AdjustPoops() instead.")]
		public void ProducePoop() {
			int newValue = (Poop + 1).Clamp(0, Constants.FarmAnimalMaxPoops);
			if (newValue != this.Poop) {
				this.Poop = newValue;
				this.NeedsStore = true;
			}
		}

		[Obsolete("Use AdjustPoops() instead.")]
		public void ReducePoop() {
			if (Poop > 0) {
				Poop -= 1;
				NeedsStore = true;
			}
		}

		[Obsolete("Use AdjustHealth() instead.")]
		public void RestoreHealth() {
			int newValue = (Health + 1).Clamp(0, Constants.FarmAnimalMaxHealth);
			if (newValue != this.Health) {
				this.Health = newValue;
				this.NeedsStore = true;
			}
		}

		[Obsolete("Use AdjustHealth() instead.")]
		public void ReduceHealth() {
			int newValue = (Health - 1).Clamp(0, Constants.FarmAnimalMaxHealth);
			if (newValue != this.Health) {
				this.Health = newValue;
				this.NeedsStore = true;
			}
		}

		[Obsolete("Use AdjustMood() instead.")]
		public void IncreaseMood() {
			int newValue = (Mood + 1).Clamp(0, Constants.FarmAnimalMaxMood);
			if (newValue != this.Mood) {
				this.Mood = newValue;
				this.NeedsStore = true;
			}
		}

		[Obsolete("Use AdjustMood() instead.")]
		public void ReduceMood(int amount = 1) {
			int newValue = (Mood - amount).Clamp(0, Constants.FarmAnimalMaxMood);
			if (newValue != this.Mood) {
				this.Mood = newValue;
				this.NeedsStore = true;
			}
		}

		[Obsolete("Use AdjustHunger() instead.")]
		public void IncreaseHunger() {
			int newValue = (Hunger + 1).Clamp(0, Constants.FarmAnimalMaxHunger);
			if (newValue != this.Hunger) this.NeedsStore = true;
			this.Hunger = newValue;
		}

		[Obsolete("Use AdjustMood() instead.")]
		public void DecreaseHunger(int amount = 1) {
			int newValue = (Hunger - amount).Clamp(0, Constants.FarmAnimalMaxHunger);
			if (newValue != this.Hunger) this.NeedsStore = true;
			this.Hunger = newValue;
		}

		[Obsolete("Use AdjustMilks() instead.")]
		public void ProduceMilk() {
			int newValue = (Milk + 1).Clamp(0, Constants.FarmAnimalMaxMilks);
			if (newValue != this.Milk) {
				this.Milk = newValue;
				this.NeedsStore = true;
			}
		}

		[Obsolete("Use AdjustMilks() instead.")]
		public void DecreaseMilk() {
			int newValue = (Milk - 1).Clamp(0, Constants.FarmAnimalMaxMilks);
			if (newValue != this.Milk) {
				this.Milk = newValue;
				this.NeedsStore = true;
			}
		}

		[Obsolete("Use AdjustMilks() instead.")]
		public void ClearMilk() {
			if (Milk != 0) {
				Milk = 0;
				NeedsStore = true;
			}
		}
		
	}
}
