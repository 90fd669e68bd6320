/*
 * Scales a set of music intensity values by how close a target point is to the mood's fixed
 * position. SetModifier must be called before GetIntensities; until then the modifier is 0 and
 * every returned intensity is 0.
 */
using Plukit.Base;

namespace Dornenor.Sound {
	internal sealed class MusicMood {
		private float _posX;
		private float _posY;
		private float _posZ;
		private readonly float[] _intensities;
		private float _intensityModifier;

		private const float MaxRange = 100.0f;

		public MusicMood(int x, int y, int z, float[] intensities) {
			this._posX = x;
			this._posY = y;
			this._posZ = z;
			this._intensities = intensities;
		}

		public Vector3F Position {
			get {
				return new Vector3F(this._posX, this._posY, this._posZ);
			}
			set {
				this._posX = value.X;
				this._posY = value.Y;
				this._posZ = value.Z;
			}
		}

		/// <summary>
		/// The modifier falls with distance: 0 units gives 1.0, 50 gives 0.5, and at 100 or beyond it
		/// is 0.
		/// </summary>
		public void SetModifier(Vector3F target) {
			var distance = Vector3F.Distance(Position, target);

			if (distance > MaxRange) {
				_intensityModifier = 0.0f;
			} else {
				_intensityModifier = 1.0f - distance / MaxRange;
			}
		}

		/// <summary>
		/// Returns a new array and leaves the stored values untouched. For example, intensities
		/// {0.8, 0.4} with a target 25 units away give a modifier of 0.75 and a result of {0.6,
		/// 0.3}.
		/// </summary>
		public float[] GetIntensities() {
			var r = new float[_intensities.Length];

			for (var i = 0; i < r.Length; i++) {
				r[i] = _intensities[i] * _intensityModifier;
			}

			return r;
		}
	}
}
