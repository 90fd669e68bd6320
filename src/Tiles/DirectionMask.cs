/*
 * Holds one flag per cube face direction. Restore reads the flags from config strings, Names
 * writes them back, | and & combine masks, and TileRotate turns a mask with its tile.
 */
using System;
using System.Runtime;
using System.Runtime.CompilerServices;
using Plukit.Base;
using System.Collections.Generic;

namespace Dornenor.Tiles {
	public struct DirectionMask {
		public bool YP;
		public bool YN;
		public bool XN;
		public bool XP;
		public bool ZN;
		public bool ZP;

		/// <summary>
		/// Each entry adds to the mask: an empty list yields no directions, repeats are harmless,
		/// "all" sets all six, and any other string throws.
		/// </summary>
		public static DirectionMask Restore(List<BlobEntry> list) {
			var directions = new DirectionMask();

			foreach (var entry in list) {
				var dir = entry.GetString();

				switch (dir) {
					case "all":
						directions.YN = true;
						directions.YP = true;
						directions.XN = true;
						directions.XP = true;
						directions.ZN = true;
						directions.ZP = true;
						break;
					case "yn":
						directions.YN = true;
						break;
					case "yp":
						directions.YP = true;
						break;
					case "xn":
						directions.XN = true;
						break;
					case "xp":
						directions.XP = true;
						break;
					case "zn":
						directions.ZN = true;
						break;
					case "zp":
						directions.ZP = true;
						break;
					default:
						throw new Exception("Unrecognized DirectionMask value: " + dir);
				}
			}
			return directions;
		}

		/// <summary>
		/// The name of each set direction, the form Restore reads back.
		/// </summary>
		public IEnumerable<string> Names() {
			// "all" is never yielded, so All comes back as six separate names, which Restore reads
			// to the same mask.
			if (YN) yield return "yn";
			if (YP) yield return "yp";
			if (XN) yield return "xn";
			if (XP) yield return "xp";
			if (ZN) yield return "zn";
			if (ZP) yield return "zp";
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		[TargetedPatchingOptOut("")]
		public static DirectionMask operator |(DirectionMask left, DirectionMask right) {
			// Declared without an initializer; the compiler accepts the return only because all
			// six fields are set below.
			DirectionMask mask;
			mask.XN = left.XN || right.XN;
			mask.XP = left.XP || right.XP;
			mask.YN = left.YN || right.YN;
			mask.YP = left.YP || right.YP;
			mask.ZN = left.ZN || right.ZN;
			mask.ZP = left.ZP || right.ZP;
			return mask;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		[TargetedPatchingOptOut("")]
		public static DirectionMask operator &(DirectionMask left, DirectionMask right) {
			DirectionMask mask;
			mask.XN = left.XN && right.XN;
			mask.XP = left.XP && right.XP;
			mask.YN = left.YN && right.YN;
			mask.YP = left.YP && right.YP;
			mask.ZN = left.ZN && right.ZN;
			mask.ZP = left.ZP && right.ZP;
			return mask;
		}

		/// <summary>
		/// True only when YN is the sole set flag; the empty mask gives false.
		/// </summary>
		public bool IsDownOnly() {
			return YN && !(YP || XN || XP || ZN || ZP);
		}

		public DirectionMask TileRotate(uint rotation) {
			// Y flags never move. Rotation 1 carries XP to ZN and rotation 3 carries XP to ZP,
			// matching the (z, y, -x) and (-z, y, x) corner maps in CollisionBoxF.Rotate. Rotation
			// 2 swaps each X and Z pair.
			switch (rotation) {
				case 1:
					return new DirectionMask { YP = YP, YN = YN, XN = ZN, XP = ZP, ZN = XP, ZP = XN };
				case 2:
					return new DirectionMask { YP = YP, YN = YN, XN = XP, XP = XN, ZN = ZP, ZP = ZN };
				case 3:
					return new DirectionMask { YP = YP, YN = YN, XN = ZP, XP = ZN, ZN = XN, ZP = XP };
				case 0:
					return this;
				default:
					throw new ArgumentOutOfRangeException("rotation " + rotation);
			}
		}

		public static DirectionMask All = new DirectionMask { YP = true, YN = true, XN = true, XP = true, ZN = true, ZP = true };
	}
}
