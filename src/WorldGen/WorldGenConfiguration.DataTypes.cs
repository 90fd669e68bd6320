/*
 * Declares the small types nested in WorldGenConfiguration that its other parts use. These are
 * byte-sized enums for biome, path and surface data, enums for intersection tests and for
 * structure and village kinds, plain structs holding placement, spawn, path, ellipse and row data,
 * and delegate types for callbacks.
 */
using Newtonsoft.Json;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Festivals;
using Dornenor.Logic;
using Dornenor.Sky;
using Dornenor.Tiles;
using Dornenor.WorldGen.Biomes;
using Dornenor.WorldGen.Structures;
using System;
using System.IO.Compression;

namespace Dornenor.WorldGen {
	public partial class WorldGenConfiguration {

		/// <summary>
		/// Backed by a byte, so the members count up from Normal = 0 to Mountain = 5.
		/// </summary>
		public enum BiomeType: byte {
			Normal,
			Forest,
			Meadow,
			Ocean,
			Beach,
			Mountain
		}

		/// <summary>
		/// Bit flags that combine: a path cell with a lightpost is IsPath | HasLightpost = 5. None
		/// is another name for NoPath, 0.
		/// </summary>
		[Flags]
		public enum PathMask: byte {
			NoPath = 0,
			None = NoPath,
			IsPath = 1,
			HasWaypoint = 2,
			HasLightpost = 4,
			HasProxyLightpost = 8
		}

		/// <summary>
		/// Normal is 0, the empty flag set, so HasFlag(Normal) is true for every value; test for it
		/// with == instead. Grass | Dirt gives 3.
		/// </summary>
		[Flags]
		public enum SurfaceAltType: byte {
			Normal = 0,
			Grass = 1,
			Dirt = 2
		}

		public enum IntersectType {
			Inside,
			Intersect,
			None
		}

		public enum IntersectPlane {
			Horizontal,
			Vertical,
			Both
		}

		private struct SpawnOverride {
			public Matrix4I MapTransform;
			public Vector3I SpawnMarker;
			public Vector3I LookAtMarker;
			public Vector3I FrontMarker;

			public Vector2I StructureIndex;
		}

		public struct StructurePlacement {
			public StructureTemplate Template;
			public uint Rotation;
			public Vector3I Location;
			public bool TryPlace;
		}

		private delegate bool SmoothToTargetHandler(Vector2I index);
		private delegate bool LineStepHandler(Vector2I step, Vector2I prevStep, out Vector2I target);
		private delegate bool StepFunc(int roundingStep, Vector2I baseLocation, Vector2I location, Vector2I direction, Vector2I placementDirection);
		private delegate bool AcceptStructureIndex(int index, bool biomeUnion);
		private delegate void PostCornerFunc(Vector2I baseLocation, Vector2I location, Vector2I direction, Vector2I placementDirection);

		private struct PathGenCell {
			public Vector2I Location;
			public Vector2I Direction;
			public Vector2I PlacementDirection;
			public bool ClockwiseCorner;
			public bool AntiClockwiseCorner;
		}

		private struct EllipseData {
			public Plukit.Base.Vector2F Radius;
			public Plukit.Base.Vector2F Origin;
			public float Ratio;

			public int HeightmapIndex;
		}

		private enum StructureKind {
			SpawnFarm,
			SpawnFarmExtras,
			Feature,
			FeatureOffmap
		}

		private enum VillageKind {
			SpawnVillage,
			FeatureVillage
		}

		private struct FeatureSpecification {
			public StructureKind Kind;
			public PoolConfig Pool;
		}

		private struct SpawnVillage {
			/// <summary>
			/// Nullable, so a village can be described without a centre structure.
			/// </summary>
			public StructureGen? CentreStructure;
			public Vector2I CentreStructureIndex;
			public Vector2I CentreIndex;
			public Vector2I Size;
		}

		private struct RowInfo {
			public int MaxDepth;
			public int RowWidth;
			public int YOffset;
			public int XCentre;
		}
	}
}
