/*
 * Builds axis-aligned collision boxes from the voxels in a region of a VoxelObject whose alpha is
 * above zero. DetermineBoundingBoxes puts each such voxel into grid buckets of the given
 * granularity and grows one box per bucket. It then keeps boxes with volume above 0.001 and
 * repeatedly sorts and pairwise merges them until no merge succeeds. DetermineBoundingBox instead
 * scans the raw color array for one box enclosing all non-transparent voxels, then scales and
 * offsets it.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Collections;
using Dornenor.Tiles;

namespace Dornenor.Voxel
{
	internal static class VoxelObjectExtensions
	{
		/// <summary>
		/// The bucket comes from integer division; a coordinate lying exactly on a multiple of
		/// granularity also adds the lower neighbouring bucket on that axis, giving up to 8
		/// buckets. Example: granularity 4 and v (8,5,3) give base (2,1,0); only X divides evenly,
		/// so the buckets are (2,1,0) and (1,1,0).
		/// </summary>
		private static void Buckets(Vector3I v, Vector3I granularity, Vector3I[] buckets, out int bucketsCount)
		{
			int baseX = v.X / granularity.X;
			int baseY = v.Y / granularity.Y;
			int baseZ = v.Z / granularity.Z;

			bool modX = v.X % granularity.X == 0;
			bool modY = v.Y % granularity.Y == 0;
			bool modZ = v.Z % granularity.Z == 0;

			bucketsCount = 0;
			buckets[bucketsCount++] = new Vector3I(baseX, baseY, baseZ);

			if (modX)
			{
				buckets[bucketsCount++] = new Vector3I(baseX - 1, baseY, baseZ);
			}

			if (modZ)
			{
				buckets[bucketsCount++] = new Vector3I(baseX, baseY, baseZ - 1);

				if (modX)
				{
					buckets[bucketsCount++] = new Vector3I(baseX - 1, baseY, baseZ - 1);
				}
			}

			if (modY)
			{
				buckets[bucketsCount++] = new Vector3I(baseX, baseY - 1, baseZ);

				if (modX)
				{
					buckets[bucketsCount++] = new Vector3I(baseX - 1, baseY - 1, baseZ);
				}

				if (modZ)
				{
					buckets[bucketsCount++] = new Vector3I(baseX, baseY - 1, baseZ - 1);

					if (modX)
					{
						buckets[bucketsCount++] = new Vector3I(baseX - 1, baseY - 1, baseZ - 1);
					}
				}
			}
		}

		public static CollisionBoxF[] DetermineBoundingBoxes(
			this VoxelObject obj, Vector3I min, Vector3I size, Vector3I shift, Vector3I granularity)
		{
			// One growing box per bucket coordinate.
			var boxes = new Vector3IMap<CollisionBoxF>(128);
			var buckets = new Vector3I[8];

			for (var y = 0; y < size.Y; y++)
			{
				for (var z = 0; z < size.Z; z++)
				{
					for (var x = 0; x < size.X; x++)
					{
						if (obj.Read(x + min.X, y + min.Y, z + min.Z).A <= 0)
						{
							continue;
						}

						var pos = new Vector3I(x + min.X, y + min.Y, z + min.Z) + shift;
						int bucketsCount;
						// The caller's 8-slot array is reused for every voxel, and bucketsCount
						// says how many slots are valid.
						Buckets(pos, granularity, buckets, out bucketsCount);

						for (var i = 0; i < bucketsCount; i++)
						{
							var bucket = buckets[i];
							CollisionBoxF previous;
							if (!boxes.TryGetValue(bucket, out previous))
							{
								// The first voxel in a bucket starts a unit cube at its shifted
								// position; later voxels widen it.
								previous.Min = pos.ToVector3F();
								previous.Max = pos.ToVector3F() + new Vector3F(1.0f, 1.0f, 1.0f);
							}
							else
							{
								previous.Min = Vector3F.Min(previous.Min, pos.ToVector3F());
								previous.Max = Vector3F.Max(previous.Max, pos.ToVector3F() + new Vector3F(1.0f, 1.0f, 1.0f));
							}

							boxes[bucket] = previous;
						}
					}
				}
			}

			var processList = new List<CollisionBoxF>();

			foreach (var kv in boxes)
			{
				if (kv.Value.Volume() > 0.001)
				{
					processList.Add(kv.Value);
				}
			}

			bool changed;
			do
			{
				changed = false;
				// After each successful merge the list is re-sorted and scanning restarts, so the
				// loop ends only after a full pass finds no mergeable pair.
				processList.Sort(Sorter);
				for (var i = 0; i < processList.Count; i++)
				{
					for (var n = i + 1; n < processList.Count; n++)
					{
						CollisionBoxF merged;
						if (processList[i].TryMerge(processList[n], out merged))
						{
							// Removing n first keeps index i valid, since n is greater than i.
							processList.RemoveAt(n);
							processList.RemoveAt(i);
							processList.Add(merged);
							changed = true;
							break;
						}
					}

					if (changed)
					{
						break;
					}
				}
			} while (changed);

			return processList.ToArray();
		}

		private static readonly IComparer<CollisionBoxF> Sorter = new CollisionBoxSorter();

		private class CollisionBoxSorter : IComparer<CollisionBoxF>
		{
			/// <summary>
			/// Min+Max+(0,300,0) is twice the center offset by (0,150,0), so boxes sort by distance
			/// of their center from (0,-150,0).
			/// </summary>
			public int Compare(CollisionBoxF a, CollisionBoxF b)
			{
				var aCenter = a.Min + a.Max + new Vector3F(0.0f, 300.0f, 0.0f);
				var bCenter = b.Min + b.Max + new Vector3F(0.0f, 300.0f, 0.0f);
				var aScore = aCenter.LengthSquared();
				var bScore = bCenter.LengthSquared();
				return aScore.CompareTo(bScore);
			}
		}

		unsafe public static CollisionBoxF DetermineBoundingBox(this VoxelObject obj, Vector3I min, Vector3I size, Vector3I shift, Vector3I granularity, float scale, Vector3F offset)
		{
			// These sentinels stay crossed (start above end) when no voxel is found.
			var start = new Vector3I(1000000000);
			var end = new Vector3I(-1000000000);

			fixed (Microsoft.Xna.Framework.Color* ptr = obj.ColorData)
			{
				for (var y = 0; y < size.Y; y++)
				{
					for (var z = 0; z < size.Z; z++)
					{
						// Start of the row for this y and z, with x varying fastest, then z, then
						// y.
						var index = min.X + ((z + min.Z) * obj.Dimensions.X) + ((y + min.Y) * obj.Dimensions.X * obj.Dimensions.Z);
						for (var x = 0; x < size.X; x++)
						{
							// The alpha byte is the high byte of the packed color.
							if ((ptr[x + index].PackedValue & 0xff000000) != 0)
							{
								//block we need to check
								var posX = x + min.X + shift.X;
								var posY = y + min.Y + shift.Y;
								var posZ = z + min.Z + shift.Z;

								start.X = start.X < posX ? start.X : posX;
								start.Y = start.Y < posY ? start.Y : posY;
								start.Z = start.Z < posZ ? start.Z : posZ;

								end.X = end.X > posX ? end.X : posX;
								end.Y = end.Y > posY ? end.Y : posY;
								end.Z = end.Z > posZ ? end.Z : posZ;
							}
						}
					}
				}
			}

			// A region with no visible voxel yields a default box.
			if (start.AnyFactorGreaterThan(end))
			{
				return new CollisionBoxF();
			}

			var bounding = new CollisionBoxF
			{
				Min = start.ToVector3F() * scale + offset,
				Max = (end.ToVector3F() + new Vector3F(1.0f)) * scale + offset
			};

			return bounding;
		}
	}
}
