/*
 * Holds one frame of bone channel values as Vector3F slots, plus optional matrices for each
 * transform. The internal constructor allocates the matrix storage and resets it to identity. The
 * public constructor parses one frame line of space-separated decimal numbers into X, Y and Z of
 * consecutive slots, and demands exactly three numbers per slot.
 */
using System;
using Plukit.Base;

namespace Dornenor.Gfx {

	public sealed class BoneState {

		internal Vector3F[] Data;

		internal Matrix4F[] MatrixTransform;
		internal bool[] IdentityMatrixTransform;

		internal BoneState(int slots, int transforms) {
			Data = new Vector3F[slots];
			MatrixTransform = new Matrix4F[transforms];
			IdentityMatrixTransform = new bool[transforms];

			ClearTransforms();
		}

		/// <summary>
		/// Each digit rewrites the current component with the value read so far, so the last digit
		/// leaves the full number. For example, "-1.25" builds 1, 12 and 125 with divisors 1, 10
		/// and 100 and ends at -1.25. i counts the numbers finished so far and selects slot i / 3,
		/// component i % 3.
		/// </summary>
		public BoneState(int slots, byte[] definition) {
			Data = new Vector3F[slots];

			int i = 0;
			bool first = true;
			bool negative = false;
			bool hasDot = false;
			bool emptyField = true;
			int divisor = 1;
			int value = 0;

			int length = definition.Length;
			for (int j = 0; j < length; j++) {
				byte token = definition[j];

				if (token == ' ') {
					if (!first) {
						first = true;
						negative = false;
						hasDot = false;
						divisor = 1;
						emptyField = true;
						value = 0;
						i++;
					}
					continue;
				}

				first = false;

				if (token == '-') {
					if (negative) {
						MalformedBoneStateDefinition();
					}
					negative = true;
					continue;
				}

				if (token == '.') {
					if (hasDot) {
						MalformedBoneStateDefinition();
					}
					hasDot = true;
					continue;
				}

				if (hasDot) {
					divisor = divisor * 10;
				}

				if (token < '0' || token > '9') {
					MalformedBoneStateDefinition();
				}

				value = value * 10;
				value = value + (token - '0');
				emptyField = false;

				float val = (float)((double)value / divisor);

				if (negative) {
					val = -val;
				}

				int k = (i % 3);
				if (k == 0) {
					Data[i / 3].X = val;
				} else if (k == 1) {
					Data[i / 3].Y = val;
				} else if (k == 2) {
					Data[i / 3].Z = val;
				} else {
					MalformedBoneStateDefinition();
				}
			}

			// A last number with no trailing space has not been counted yet.
			if (!emptyField) {
				i++;
			}

			if (i != slots * 3) {
				MalformedBoneStateDefinition();
			}
		}

		private void MalformedBoneStateDefinition() {
			throw new Exception("Malformed bone state definition");
		}

        /// <summary>
        /// The identity flags let repeated clears skip matrices that are already reset.
        /// </summary>
        public void ClearTransforms() {
			for (int i = 0; i < MatrixTransform.Length; i++) {
				if (!IdentityMatrixTransform[i]) {
					MatrixTransform[i] = Matrix4F.Identity;
					IdentityMatrixTransform[i] = true;
				}
			}
		}
	}
}
