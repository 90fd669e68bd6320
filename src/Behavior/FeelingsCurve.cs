/*
 * Maps a float score to the Feeling whose tick value lies nearest, checking eleven adjustable tick
 * fields from Fantastic down to Horrible.
 */
using System;

namespace Dornenor.Behavior {
	public class FeelingsCurve {
		/// <summary>
		/// Ticks are public and writable; Map measures distance to every one, so retuned values
		/// still pick the nearest.
		/// </summary>
		public float TickHorrible = -5f;
		public float TickPoor = -4f;
		public float TickBad = -3f;
		public float TickNegative = -2f;
		public float TickDown = -1f;
		public float TickNeutral = +0f;
		public float TickUp = 1f;
		public float TickPositive = 2f;
		public float TickGood = 3f;
		public float TickGreat = 4f;
		public float TickFantastic = 5f;

		/// <summary>
		/// Strict &gt; keeps the first-checked feeling on ties, so 2.5 yields Good, not Positive;
		/// values past either end take the end feeling, and NaN yields Fantastic because every
		/// comparison is false.
		/// </summary>
		public Feeling Map(float value) {

			var delta = Math.Abs(value - TickFantastic);
			var pick = Feeling.Fantastic;

			if (delta > Math.Abs(value - TickGreat)) {
				delta = Math.Abs(value - TickGreat);
				pick = Feeling.Great;
			}

			if (delta > Math.Abs(value - TickGood)) {
				delta = Math.Abs(value - TickGood);
				pick = Feeling.Good;
			}

			if (delta > Math.Abs(value - TickPositive)) {
				delta = Math.Abs(value - TickPositive);
				pick = Feeling.Positive;
			}

			if (delta > Math.Abs(value - TickUp)) {
				delta = Math.Abs(value - TickUp);
				pick = Feeling.Up;
			}

			if (delta > Math.Abs(value - TickNeutral)) {
				delta = Math.Abs(value - TickNeutral);
				pick = Feeling.Neutral;
			}

			if (delta > Math.Abs(value - TickDown)) {
				delta = Math.Abs(value - TickDown);
				pick = Feeling.Down;
			}

			if (delta > Math.Abs(value - TickNegative)) {
				delta = Math.Abs(value - TickNegative);
				pick = Feeling.Negative;
			}

			if (delta > Math.Abs(value - TickBad)) {
				delta = Math.Abs(value - TickBad);
				pick = Feeling.Bad;
			}

			if (delta > Math.Abs(value - TickPoor)) {
				delta = Math.Abs(value - TickPoor);
				pick = Feeling.Poor;
			}

			// Last check, so delta needs no update.
			if (delta > Math.Abs(value - TickHorrible)) {
				pick = Feeling.Horrible;
			}

			return pick;
		}
	}
}
