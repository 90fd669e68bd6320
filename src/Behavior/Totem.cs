/*
 * Tracks one placed totem's region and works out, from the tiles and docked items found there,
 * which tier of its configured building the area reaches. ScanSurroundings reads the whole region
 * in one batch and counts down per-category and per-code needs summed over all tiers. While it
 * does so it records walk-to spots and claims tile entities that accept registration. It then
 * hands off to UpdateDisplayValues, which turns the leftover counts into per-tier progress and a
 * tier, and to HandleShopDockActivations, which hands shop goods to the claimed entities. A scan
 * is requested by setting _waitingForScan (on construction, load, nightly update or region change)
 * and runs when HandleScanIfRequired is polled, while a placement inside the region scans at once.
 * Store and Construct persist the state, and the region helpers export, clear and restore the
 * area.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Plukit.Base;
using Dornenor.Checks;
using Dornenor.Collections;
using Dornenor.Items;
using Dornenor.LivingWorld;
using Dornenor.Logic;
using Dornenor.Notifications;
using Dornenor.Tiles;
using Dornenor.TileStates;
using Dornenor.TileStates.Docks;
using Dornenor.TileStates.Totems;
using Dornenor.WorldGen.Structures;

namespace Dornenor.Behavior
{
	/// <summary>
	/// Equality is by entity id only, so two instances built for the same totem entity compare
	/// equal.
	/// </summary>
	public class Totem : IEquatable<Totem>
	{
		/// <summary>
		/// Supplies the tier count, requirements, shop goods and overlap rules that every scan and
		/// tier calculation reads.
		/// </summary>
		public TotemConfiguration Configuration
		{
			get;
			private set;
		}

		public EntityId ID
		{
			get;
			private set;
		}

		/// <summary>
		/// VillagerId.NullVillagerId means unclaimed; Claim sets it and requests a village save,
		/// and Store drops the key when it is null.
		/// </summary>
		public VillagerId ClaimedBy
		{
			get;
			private set;
		}

		/// <summary>
		/// Empty for server-placed totems; SetOwner replaces it and clears _valid until the next
		/// scan recomputes validity.
		/// </summary>
		public string Owner
		{
			get;
			private set;
		}

		public Waypoint Waypoint
		{
			get;
			private set;
		}

		/// <summary>
		/// Reset at the start of each scan and set when any scanned solid, non-ignored tile is
		/// unbreakable; because a scan can stop early once all needs are met, it covers the whole
		/// region only when ScanForUnbreakables is set.
		/// </summary>
		public bool ContainsUnbreakables
		{
			get;
			private set;
		}

		/// <summary>
		/// One dictionary per tier, mapping a category to the pair (count present toward that
		/// tier's need, the requirement); UpdateDisplayValues fills it after each finished scan.
		/// </summary>
		public Dictionary<string, Pair<int, TotemConfiguration.Requirement>>[] RequiredCats
		{
			get;
			private set;
		}

		/// <summary>
		/// Same layout as RequiredCats, but keyed by exact tile or item code.
		/// </summary>
		public Dictionary<string, Pair<int, TotemConfiguration.Requirement>>[] RequiredTiles
		{
			get;
			private set;
		}

		/// <summary>
		/// Only ScanForRoof writes this, and only when the configuration requires a roof.
		/// </summary>
		public bool HasRoof
		{
			get;
			private set;
		}

		/// <summary>
		/// Set by UpdateDisplayValues when this totem overlaps another under NoOverlap or
		/// DontOverlapAny; the tier is then forced to -1.
		/// </summary>
		public bool HasCollision
		{
			get;
			private set;
		}

		public bool IsAwayFromTown
		{
			get;
			private set;
		}

		/// <summary>
		/// The box from _scanCentre - _region to _scanCentre + _region, built only for
		/// configurations that care about overlap or are festival totems; otherwise
		/// CollisionBoxD.Zero.
		/// </summary>
		public CollisionBoxD Bounds
		{
			get;
			private set;
		}

		/// <summary>
		/// When false, CanBreakTile refuses tiles inside the region.
		/// </summary>
		public bool AreaBreakable
		{
			get;
			private set;
		}

		/// <summary>
		/// Remaining count per category, summed over all tiers at scan start and counted down as
		/// matching tiles or docked items are found; a key is removed at zero, so a missing key
		/// means the category is fully satisfied.
		/// </summary>
		private readonly Dictionary<string, int> _missingCats = new Dictionary<string, int>();

		/// <summary>
		/// True when any tier marks the category RequirePlaced; docked items then do not count
		/// toward that category.
		/// </summary>
		private readonly Dictionary<string, bool> _catRequiredPlaced = new Dictionary<string, bool>();

		/// <summary>
		/// Like _missingCats, but keyed by exact tile or item code.
		/// </summary>
		private readonly Dictionary<string, int> _missingObjs = new Dictionary<string, int>();

		private readonly Dictionary<string, bool> _objRequiredPlaced = new Dictionary<string, bool>();

		private string _totemTileCode;

		/// <summary>
		/// Set whenever a fresh scan is needed; ScanSurroundings clears it and sets it again if the
		/// region batch cannot be read, so the next poll retries.
		/// </summary>
		private bool _waitingForScan;

		/// <summary>
		/// Set by NightlyUpdate. The next scan waits for unloaded chunks instead of skipping them,
		/// and HandleShopDockActivations refills shop goods; the flag is cleared once those goods
		/// are handed out.
		/// </summary>
		private bool _nightUpdate;

		/// <summary>
		/// False until the first finished scan has checked that the totem entity still exists;
		/// NotifyChange stays silent until then.
		/// </summary>
		private bool _initialScanDone;

		private Vector3I _totemLocation;

		private Vector3I _scanCentre;

		private Vector3I _region;

		private Dictionary<string, Pair<int, TotemConfiguration.Requirement>>[] _buildingRequirements;

		/// <summary>
		/// Walk-to spots for the matched objects of the last completed scan. It is swapped with
		/// _tempObjectFrontPositions at the end of UpdateDisplayValues, so the pick methods read
		/// the finished list of the last completed scan.
		/// </summary>
		private List<TotemObject> _objectFrontPositions = new List<TotemObject>();

		private List<TotemObject> _tempObjectFrontPositions = new List<TotemObject>();

		/// <summary>
		/// Scratch list reused by the pick methods to hold the matches of a type filter.
		/// </summary>
		private readonly List<TotemObject> _relevantFrontPositions = new List<TotemObject>();

		/// <summary>
		/// Categories still being searched for in the current scan; met ones are queued in
		/// _deadCatKeys and removed after each tile, because the list cannot change while it is
		/// being enumerated.
		/// </summary>
		private readonly List<string> _catKeys = new List<string>();

		private readonly List<string> _deadCatKeys = new List<string>();

		/// <summary>
		/// Entity id of each tile entity claimed during the current scan, paired with its tile
		/// code, which selects that entity's shop-goods queue.
		/// </summary>
		private readonly Dictionary<EntityId, string> _claimedTses = new Dictionary<EntityId, string>();

		/// <summary>
		/// Per tile code, a queue of item codes to hand out; filled and drained within a single
		/// HandleShopDockActivations call.
		/// </summary>
		private readonly Dictionary<string, Queue<string>> _loots = new Dictionary<string, Queue<string>>();

		/// <summary>
		/// Highest tier the tiles reach, or -1 for none; GetTier further caps it by other totems'
		/// building requirements.
		/// </summary>
		private int _tier;

		/// <summary>
		/// Validity from the last scan (tier above -1); server-placed totems start out valid.
		/// </summary>
		private bool _valid;

		/// <summary>
		/// Consumed by the next HandleShopDockActivations, so a server-placed totem hands out goods
		/// without waiting for a nightly update.
		/// </summary>
		private bool _serverPlaced;

		/// <summary>
		/// Persisted in the blob; Construct forces AreaBreakable to true when this reads as zero.
		/// </summary>
		private int _version;

		/// <summary>
		/// Reusable batch reader for the region's tiles; DisposeCaches resets it.
		/// </summary>
		private readonly TotemTileRegionBatch _tileRegionBatch = new TotemTileRegionBatch();

		/// <summary>
		/// Used only by Construct, which fills the fields from a blob.
		/// </summary>
		private Totem()
		{
		}

		/// <summary>
		/// Creates a totem for a freshly placed totem tile entity. One empty dictionary per
		/// configured tier is allocated up front so later code can index any tier directly, and the
		/// totem starts out waiting for its first scan.
		/// </summary>
		public Totem(TotemTileStateEntityLogic totem, TotemConfiguration config)
		{
			this.RequiredCats = new Dictionary<string, Pair<int, TotemConfiguration.Requirement>>[config.Tiers];
			this.RequiredTiles = new Dictionary<string, Pair<int, TotemConfiguration.Requirement>>[config.Tiers];
			this._buildingRequirements = new Dictionary<string, Pair<int, TotemConfiguration.Requirement>>[config.Tiers];
			for (int i = 0; i < config.Tiers; i++)
			{
				this.RequiredCats[i] = new Dictionary<string, Pair<int, TotemConfiguration.Requirement>>();
				this.RequiredTiles[i] = new Dictionary<string, Pair<int, TotemConfiguration.Requirement>>();
				this._buildingRequirements[i] = new Dictionary<string, Pair<int, TotemConfiguration.Requirement>>();
			}
			this.ID = totem.Entity.Id;
			this._scanCentre = totem.ScanCentre;
			this._region = totem.Region;
			this._totemTileCode = totem.Configuration.Code;
			this.Configuration = config;
			this.ClaimedBy = VillagerId.NullVillagerId;
			this._waitingForScan = true;
			this._totemLocation = totem.Location;
			// Registers the totem position with the village waypoint manager and keeps the
			// returned waypoint, which the pick methods return on success.
			this.Waypoint = ServerContext.VillageDirector.Village.WaypointManager.SetTotemPosition(totem.Location);
			this._serverPlaced = totem.PollServerPlaced();
			// A server-placed totem counts as valid before any scan and gets an empty owner.
			if (this._serverPlaced)
			{
				this._valid = true;
				this.Owner = "";
			}
			// Only overlap-checking or festival configurations need a real box; the others keep
			// Zero, and ForceCheckCollisions builds one on demand.
			if (!config.NoOverlap && !config.DontOverlapAny && !config.IsFestivalTotem)
			{
				this.Bounds = CollisionBoxD.Zero;
			}
			else
			{
				this.Bounds = this.MakeBounds();
			}
			this.AreaBreakable = !this.Configuration.AreaProtection;
			// New totems are version 1, so Construct keeps their stored AreaBreakable instead of
			// forcing it on.
			this._version = 1;
		}

		/// <summary>
		/// The new box takes effect at the scan run by the next HandleScanIfRequired poll.
		/// </summary>
		public void UpdateTotemDefinition(Vector3I region, Vector3I scanCenter)
		{
			this._region = region;
			this._scanCentre = scanCenter;
			this._waitingForScan = true;
			Logger.WriteLine("Totem " + this.Configuration.Code + " region and scan centre updated");
		}

		/// <summary>
		/// The region is a half-extent on each side. Example: scan centre (10, 5, 10) with region
		/// (3, 2, 3) gives a box from (7, 3, 7) to (13, 7, 13).
		/// </summary>
		public CollisionBoxD MakeBounds()
		{
			Vector3I min = this._scanCentre - this._region;
			Vector3I max = this._scanCentre + this._region;
			return new CollisionBoxD
			{
				Min = min.ToVector3D(),
				Max = max.ToVector3D()
			};
		}

		/// <summary>
		/// True only for NoOverlap totems whose Bounds collide with the shape.
		/// </summary>
		public bool NoOverlapCollisions(Shape shape)
		{
			return this.Configuration.NoOverlap && shape.Collision(this.Bounds.ToShape());
		}

		/// <summary>
		/// Tests against the region box even for totems whose Bounds were left as Zero, building
		/// the box on the fly.
		/// </summary>
		public bool ForceCheckCollisions(Shape shape)
		{
			CollisionBoxD bounds = this.Bounds;
			if (bounds == CollisionBoxD.Zero)
			{
				bounds = this.MakeBounds();
			}
			return shape.Collision(bounds.ToShape());
		}

		/// <summary>
		/// A festival totem collides if the shape overlaps its box or if the given totem location
		/// lies inside the box.
		/// </summary>
		public bool FestivalCollides(Shape shape, Vector3I totemLocation)
		{
			return this.Configuration.IsFestivalTotem && (shape.Collision(this.Bounds.ToShape()) || this.Bounds.ToShape().IsInside(totemLocation.ToVector3D()));
		}

		/// <summary>
		/// Inclusive on every face, the same box that MakeBounds builds.
		/// </summary>
		public bool FestivalWithin(Vector3D placedItemPos)
		{
			return this.Configuration.IsFestivalTotem && placedItemPos.X >= this._scanCentre.X - this._region.X && placedItemPos.X <= this._scanCentre.X + this._region.X && placedItemPos.Y >= this._scanCentre.Y - this._region.Y && placedItemPos.Y <= this._scanCentre.Y + this._region.Y && placedItemPos.Z >= this._scanCentre.Z - this._region.Z && placedItemPos.Z <= this._scanCentre.Z + this._region.Z;
		}

		/// <summary>
		/// Returns true when a scan ran, even if the tile read failed and _waitingForScan was set
		/// again.
		/// </summary>
		public bool HandleScanIfRequired(IDirectorUniverseFacade facade)
		{
			if (this._waitingForScan)
			{
				this.ScanSurroundings(null);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Only sets flags; the next scan does the work, waiting synchronously for unloaded chunks
		/// and then refilling shop goods.
		/// </summary>
		public void NightlyUpdate()
		{
			this._waitingForScan = true;
			this._nightUpdate = true;
		}

		/// <summary>
		/// Clearing _valid makes Valid() return false until a later scan sets it again.
		/// </summary>
		public void SetOwner(string owner)
		{
			this.Owner = owner;
			this._valid = false;
		}

		/// <summary>
		/// Placements outside the inclusive region box are ignored. Placements inside it rescan at
		/// once and pass the placing entity along so it can be notified.
		/// </summary>
		public void TriggerTotemScansIfPlacementInRangeOf(Vector3D placedItemPos, Entity user)
		{
			if (placedItemPos.X < this._scanCentre.X - this._region.X || placedItemPos.X > this._scanCentre.X + this._region.X || placedItemPos.Y < this._scanCentre.Y - this._region.Y || placedItemPos.Y > this._scanCentre.Y + this._region.Y || placedItemPos.Z < this._scanCentre.Z - this._region.Z || placedItemPos.Z > this._scanCentre.Z + this._region.Z)
			{
				return;
			}
			this._waitingForScan = true;
			this.ScanSurroundings(user);
		}

		/// <summary>
		/// Same as above, but only for configurations that count items docked in dock tiles.
		/// </summary>
		public void TriggerTotemScansIfDockPlacementInRangeOf(Vector3D placedItemPos, Entity user)
		{
			if (!this.Configuration.CountTilesInDocks)
			{
				return;
			}
			if (placedItemPos.X < this._scanCentre.X - this._region.X || placedItemPos.X > this._scanCentre.X + this._region.X || placedItemPos.Y < this._scanCentre.Y - this._region.Y || placedItemPos.Y > this._scanCentre.Y + this._region.Y || placedItemPos.Z < this._scanCentre.Z - this._region.Z || placedItemPos.Z > this._scanCentre.Z + this._region.Z)
			{
				return;
			}
			this._waitingForScan = true;
			this.ScanSurroundings(user);
		}

		/// <summary>
		/// First checks the tier-0 building requirements, each naming another totem code and a
		/// minimum tier that some valid village totem must reach, and only then returns this
		/// totem's scan validity.
		/// </summary>
		public bool Valid()
		{
			foreach (KeyValuePair<string, TotemConfiguration.Requirement> keyValuePair in this.Configuration.BuildingRequirements[0])
			{
				Totem totem;
				if (!ServerContext.VillageDirector.Village.TryGetValidTotemThatMeetsTier(keyValuePair.Key, keyValuePair.Value.Count, out totem))
				{
					return false;
				}
			}
			return this._valid;
		}

		/// <summary>
		/// Picks uniformly at random among the front positions of the last completed scan, filtered
		/// by code when a type is given. Returns false when nothing matches; on success wp is this
		/// totem's waypoint.
		/// </summary>
		public bool TryPickObjectPointWithinTotem(IDirectorUniverseFacade facade, string type, out PathWalkTarget spot, out Waypoint wp)
		{
			wp = null;
			spot = default(PathWalkTarget);
			if (this._objectFrontPositions.Count == 0)
			{
				return false;
			}
			if (!type.IsNullOrEmpty())
			{
				this._relevantFrontPositions.Clear();
				foreach (TotemObject totemObject in this._objectFrontPositions)
				{
					if (totemObject.Code == type)
					{
						this._relevantFrontPositions.Add(totemObject);
					}
				}
				if (this._relevantFrontPositions.Count == 0)
				{
					return false;
				}
				spot = this._relevantFrontPositions[GameContext.RandomSource.Next(this._relevantFrontPositions.Count)].FrontPosition;
				wp = this.Waypoint;
				return true;
			}
			else
			{
				spot = this._objectFrontPositions[GameContext.RandomSource.Next(this._objectFrontPositions.Count)].FrontPosition;
				wp = this.Waypoint;
				return true;
			}
		}

		/// <summary>
		/// Same as the overload above, but also returns the tile position of the chosen object,
		/// which for docked items is the dock tile.
		/// </summary>
		public bool TryPickObjectPointWithinTotem(IDirectorUniverseFacade facade, string type, out PathWalkTarget spot, out Waypoint wp, out Vector3I tilePos)
		{
			wp = null;
			spot = default(PathWalkTarget);
			tilePos = default(Vector3I);
			if (this._objectFrontPositions.Count == 0)
			{
				return false;
			}
			if (!type.IsNullOrEmpty())
			{
				this._relevantFrontPositions.Clear();
				foreach (TotemObject totemObject in this._objectFrontPositions)
				{
					if (totemObject.Code == type)
					{
						this._relevantFrontPositions.Add(totemObject);
					}
				}
				if (this._relevantFrontPositions.Count == 0)
				{
					return false;
				}
				TotemObject picked = this._relevantFrontPositions[GameContext.RandomSource.Next(this._relevantFrontPositions.Count)];
				spot = picked.FrontPosition;
				tilePos = picked.TilePos;
				wp = this.Waypoint;
				return true;
			}
			TotemObject pickedAny = this._objectFrontPositions[GameContext.RandomSource.Next(this._objectFrontPositions.Count)];
			spot = pickedAny.FrontPosition;
			tilePos = pickedAny.TilePos;
			wp = this.Waypoint;
			return true;
		}

		/// <summary>
		/// Filters by membership in options instead of a single code; an empty set matches nothing.
		/// </summary>
		public bool TryPickObjectPointWithinTotemFromList(IDirectorUniverseFacade facade, HashSet<string> options, out PathWalkTarget spot, out Waypoint wp, out Vector3I tilePos)
		{
			wp = null;
			tilePos = default(Vector3I);
			spot = default(PathWalkTarget);
			if (this._objectFrontPositions.Count == 0)
			{
				return false;
			}
			this._relevantFrontPositions.Clear();
			foreach (TotemObject totemObject in this._objectFrontPositions)
			{
				if (options.Contains(totemObject.Code))
				{
					this._relevantFrontPositions.Add(totemObject);
				}
			}
			if (this._relevantFrontPositions.Count == 0)
			{
				return false;
			}
			TotemObject picked = this._relevantFrontPositions[GameContext.RandomSource.Next(this._relevantFrontPositions.Count)];
			spot = picked.FrontPosition;
			tilePos = picked.TilePos;
			wp = this.Waypoint;
			return true;
		}

		/// <summary>
		/// A null type skips filtering.
		/// </summary>
		public bool TryPickRandomObjectPointWithinTotem(IDirectorUniverseFacade facade, out PathWalkTarget spot, out Waypoint wp)
		{
			return this.TryPickObjectPointWithinTotem(facade, null, out spot, out wp);
		}

		/// <summary>
		/// Writes the fields that Construct reads back. The per-scan counts are not saved, because
		/// a loaded totem rescans.
		/// </summary>
		public void Store(Blob blob)
		{
			blob.SetLong("id", this.ID.Id);
			blob.SetString("code", this.Configuration.Code);
			if (this.ClaimedBy.IsNull())
			{
				// Without the key, Construct skips parsing a claimant.
				blob.Delete("claimedBy");
			}
			else
			{
				blob.SetString("claimedBy", this.ClaimedBy.ToString());
			}
			BlobExtensions.SetVector3I(blob.FetchBlob("scanCentre"), this._scanCentre);
			BlobExtensions.SetVector3I(blob.FetchBlob("region"), this._region);
			BlobExtensions.SetVector3I(blob.FetchBlob("totemLocation"), this._totemLocation);
			blob.SetString("totemTileCode", this._totemTileCode);
			blob.SetBool("initialScanDone", this._initialScanDone);
			blob.SetBool("containsUnbreakable", this.ContainsUnbreakables);
			blob.SetBool("valid", this._valid);
			blob.SetBool("serverPlaced", this._serverPlaced);
			blob.SetString("owner", this.Owner);
			blob.SetBool("areaBreakable", this.AreaBreakable);
			blob.SetLong("version", (long)this._version);
		}

		/// <summary>
		/// Rebuilds a totem from a blob written by Store and returns null when the blob has no
		/// scanCentre. Missing optional keys fall back to the configuration region, valid false,
		/// initialScanDone true and serverPlaced false, and a returned totem is waiting for a scan.
		/// </summary>
		public static Totem Construct(Blob data)
		{
			Totem totem = new Totem();
			totem.ID = (EntityId)data.GetLong("id");
			totem.Configuration = GameContext.TotemDatabase.GetTotemConfiguration(data.GetString("code"));
			totem.RequiredCats = new Dictionary<string, Pair<int, TotemConfiguration.Requirement>>[totem.Configuration.Tiers];
			totem.RequiredTiles = new Dictionary<string, Pair<int, TotemConfiguration.Requirement>>[totem.Configuration.Tiers];
			totem._buildingRequirements = new Dictionary<string, Pair<int, TotemConfiguration.Requirement>>[totem.Configuration.Tiers];
			for (int i = 0; i < totem.Configuration.Tiers; i++)
			{
				totem.RequiredCats[i] = new Dictionary<string, Pair<int, TotemConfiguration.Requirement>>();
				totem.RequiredTiles[i] = new Dictionary<string, Pair<int, TotemConfiguration.Requirement>>();
				totem._buildingRequirements[i] = new Dictionary<string, Pair<int, TotemConfiguration.Requirement>>();
			}
			if (data.Contains("claimedBy"))
			{
				totem.ClaimedBy = VillagerId.Parse(data.GetString("claimedBy"));
			}
			totem._waitingForScan = true;
			if (!data.Contains("scanCentre"))
			{
				return null;
			}
			totem._scanCentre = data.GetBlob("scanCentre").GetVector3I();
			if (data.Contains("region"))
			{
				totem._region = data.GetBlob("region").GetVector3I();
			}
			else
			{
				totem._region = totem.Configuration.Region;
			}
			totem._valid = data.GetBool("valid", false);
			totem._totemLocation = data.GetBlob("totemLocation").GetVector3I();
			totem._totemTileCode = data.GetString("totemTileCode");
			totem.ContainsUnbreakables = data.GetBool("containsUnbreakable", false);
			totem._initialScanDone = data.GetBool("initialScanDone", true);
			totem._serverPlaced = data.GetBool("serverPlaced", false);
			totem.Owner = data.GetString("owner", "");
			Waypoint waypoint;
			// Reuses the pathfinder's existing waypoint at the totem location if there is one;
			// otherwise registers a new one.
			if (ServerContext.VillageDirector.Village.WaypointManager.PathFinder.TryGetWaypoint(totem._totemLocation, out waypoint))
			{
				totem.Waypoint = waypoint;
			}
			else
			{
				totem.Waypoint = ServerContext.VillageDirector.Village.WaypointManager.SetTotemPosition(totem._totemLocation);
			}
			if (!totem.Configuration.NoOverlap && !totem.Configuration.DontOverlapAny && !totem.Configuration.IsFestivalTotem)
			{
				totem.Bounds = CollisionBoxD.Zero;
			}
			else
			{
				totem.Bounds = totem.MakeBounds();
			}
			totem.AreaBreakable = data.GetBool("areaBreakable", !totem.Configuration.AreaProtection);
			// A blob with no version reads as 0, and such totems load with AreaBreakable forced to
			// true, whatever value was stored.
			totem._version = (int)data.GetLong("version", 0L);
			if (totem._version == 0)
			{
				totem.AreaBreakable = true;
			}
			return totem;
		}

		/// <summary>
		/// Claiming changes persisted state, hence the save request.
		/// </summary>
		public void Claim(VillagerId claimant)
		{
			this.ClaimedBy = claimant;
			ServerContext.VillageDirector.Village.RequestTotemSave();
		}

		public bool Claimed()
		{
			return !this.ClaimedBy.IsNull();
		}

		public bool Equals(Totem other)
		{
			return other != null && other.ID == this.ID;
		}

		/// <summary>
		/// Runs one full scan. user is the entity whose placement caused it, or null, and it only
		/// affects notifications.
		/// </summary>
		public void ScanSurroundings(Entity user = null)
		{
			IDirectorUniverseFacade universeFacade = ServerContext.VillageDirector.UniverseFacade;
			// Total still missing after the previous scan; NotifyChange compares it with the new
			// total.
			int missingBefore = 0;
			foreach (int catCount in this._missingCats.Values)
			{
				missingBefore += catCount;
			}
			foreach (int objCount in this._missingObjs.Values)
			{
				missingBefore += objCount;
			}
			this._missingCats.Clear();
			this._catRequiredPlaced.Clear();
			this._claimedTses.Clear();
			// Needs from every tier are summed per category: a category wanted 2 at tier 0 and 3
			// at tier 1 starts at 5. UpdateDisplayValues later splits the found count back across
			// the tiers.
			foreach (Dictionary<string, TotemConfiguration.Requirement> dictionary in this.Configuration.CategoryRequirements)
			{
				foreach (KeyValuePair<string, TotemConfiguration.Requirement> keyValuePair in dictionary)
				{
					if (this._missingCats.ContainsKey(keyValuePair.Key))
					{
						this._missingCats[keyValuePair.Key] += keyValuePair.Value.Count;
						// RequirePlaced is combined with OR, so one tier demanding placement stops
						// docked items counting for that category at every tier.
						this._catRequiredPlaced[keyValuePair.Key] = (this._catRequiredPlaced[keyValuePair.Key] || keyValuePair.Value.RequirePlaced);
					}
					else
					{
						this._missingCats.Add(keyValuePair.Key, keyValuePair.Value.Count);
						this._catRequiredPlaced.Add(keyValuePair.Key, keyValuePair.Value.RequirePlaced);
					}
				}
			}
			this._missingObjs.Clear();
			this._objRequiredPlaced.Clear();
			foreach (Dictionary<string, TotemConfiguration.Requirement> dictionary in this.Configuration.ObjectRequirements)
			{
				foreach (KeyValuePair<string, TotemConfiguration.Requirement> keyValuePair in dictionary)
				{
					if (this._missingObjs.ContainsKey(keyValuePair.Key))
					{
						this._missingObjs[keyValuePair.Key] += keyValuePair.Value.Count;
						this._objRequiredPlaced[keyValuePair.Key] = (this._objRequiredPlaced[keyValuePair.Key] || keyValuePair.Value.RequirePlaced);
					}
					else
					{
						this._missingObjs.Add(keyValuePair.Key, keyValuePair.Value.Count);
						this._objRequiredPlaced.Add(keyValuePair.Key, keyValuePair.Value.RequirePlaced);
					}
				}
			}
			this._catKeys.Clear();
			// A copy of the keys, so met categories can be dropped without changing the dictionary
			// that is being counted down.
			this._catKeys.AddAll(this._missingCats.Keys);
			// This scan's front positions go into the temp list; UpdateDisplayValues swaps it in.
			this._tempObjectFrontPositions.Clear();
			this._waitingForScan = false;
			this.ContainsUnbreakables = false;
			Vector3I regionMin = this._scanCentre - this._region;
			Vector3I regionMax = this._scanCentre + this._region;
			// The box is inclusive, so each size adds one: a region of 3 on X covers 7 columns.
			Vector3I volume = regionMax - regionMin + Vector3I.One;
			// Nightly scans wait for chunks and run tile behaviour; other scans skip unloaded
			// chunks.
			TileAccessFlags tileAccessFlags = (this._nightUpdate ? (TileAccessFlags.SynchronousWait | TileAccessFlags.TileBehaviorCall) : TileAccessFlags.IgnoreUnloaded);
			Tile[] array;
			// The tile array is laid out Y-outer, then Z, then X, matching the loop order below;
			// tileIndex indexes it linearly, so the loops must keep this nesting or every tile is
			// misread.
			if (this._tileRegionBatch.Read(regionMin, volume, tileAccessFlags, universeFacade, out array))
			{
				int tileIndex = 0;
				bool complete = false;
				for (int y = this._scanCentre.Y - this._region.Y; y <= this._scanCentre.Y + this._region.Y; y++)
				{
					for (int z = this._scanCentre.Z - this._region.Z; z <= this._scanCentre.Z + this._region.Z; z++)
					{
						for (int x = this._scanCentre.X - this._region.X; x <= this._scanCentre.X + this._region.X; x++)
						{
							Vector3I tilePos = new Vector3I(x, y, z);
							Tile tile = array[tileIndex];
							tileIndex++;
							// Open tiles and compound filler cells never count toward any
							// requirement.
							if (!tile.Configuration.Open && !tile.Configuration.CompoundFiller)
							{
								// Ignored codes skip the unbreakable check too.
								if (this.Configuration.TilesToIgnore.Contains(tile.Configuration.Code))
								{
									continue;
								}
								if (tile.Configuration.Unbreakable)
								{
									this.ContainsUnbreakables = true;
								}
								bool registered = false;
								// A tile can satisfy several categories at once, but its front
								// position and stall claim are registered only once, guarded by
								// registered.
								foreach (string category in this._catKeys)
								{
									if (tile.Configuration.Categories.Contains(category))
									{
										if (!registered)
										{
											registered = true;
											this.RegisterObjectFrontPosition(tilePos, tile, universeFacade);
											this.RegisterTse(tilePos, tile, universeFacade);
										}
										int catMissing;
										// A matching tile counts down every category it belongs
										// to. At zero the category is removed from the needs and
										// queued for removal from _catKeys, and a category already
										// gone from _missingCats is pruned the same way.
										if (this._missingCats.TryGetValue(category, out catMissing))
										{
											catMissing--;
											if (catMissing <= 0)
											{
												this._deadCatKeys.Add(category);
												this._missingCats.Remove(category);
											}
											else
											{
												this._missingCats[category] = catMissing;
											}
										}
										else
										{
											this._deadCatKeys.Add(category);
										}
									}
								}
								int objMissing;
								// Exact-code needs are counted independently of categories, so one
								// tile can meet a category need and an object need at once.
								if (this._missingObjs.TryGetValue(tile.Configuration.Code, out objMissing))
								{
									if (!registered)
									{
										this.RegisterObjectFrontPosition(tilePos, tile, universeFacade);
										this.RegisterTse(tilePos, tile, universeFacade);
									}
									objMissing--;
									if (objMissing <= 0)
									{
										this._missingObjs.Remove(tile.Configuration.Code);
									}
									else
									{
										this._missingObjs[tile.Configuration.Code] = objMissing;
									}
								}
								// Dock tiles are also opened so the items they hold can be
								// counted.
								if (this.Configuration.CountTilesInDocks && tile.Configuration.DockDefinition != null)
								{
									this.CheckDockTSE(tilePos, tile, universeFacade, tileAccessFlags);
								}
								// Flushes the categories met by this tile, so later tiles no
								// longer check them.
								foreach (string item in this._deadCatKeys)
								{
									this._catKeys.Remove(item);
								}
								this._deadCatKeys.Clear();
								// Stops early once every need is met, unless unbreakables must be
								// found across the whole region; the roof check still runs on the
								// full array that was read.
								if (this._missingObjs.Count == 0 && this._missingCats.Count == 0 && !this.Configuration.ScanForUnbreakables)
								{
									this.ScanForRoof(regionMin, volume, array);
									complete = true;
									break;
								}
							}
						}
						if (complete)
						{
							break;
						}
					}
					if (complete)
					{
						break;
					}
				}
				// After a full pass, the roof check runs and the array goes back to the allocator.
				if (!complete)
				{
					this.ScanForRoof(regionMin, volume, array);
					Allocator.TileAllocator.Release(ref array);
				}
			}
			else
			{
				// The batch read failed, so the scan is retried on the next poll.
				this._waitingForScan = true;
			}
			// Away-from-town is rechecked against all other totems on each scan.
			if (this.Configuration.AwayFromTown)
			{
				this.IsAwayFromTown = ServerContext.VillageDirector.Village.CheckIfTotemAwayFromAllTotems(this);
			}
			// Order matters. NotifyChange compares missing totals; UpdateDisplayValues uses
			// HasRoof and IsAwayFromTown and sets _tier, which HandleShopDockActivations reads
			// through GetTier. The last two return at once when the scan was deferred.
			this.NotifyChange(user, missingBefore);
			this.UpdateDisplayValues(universeFacade);
			this.HandleShopDockActivations(universeFacade);
		}

		/// <summary>
		/// Counts tile-placer items docked in a dock tile toward the needs, the way
		/// ScanSurroundings counts placed tiles. Sites that cannot count, empty stacks and
		/// non-placer items are skipped, and categories or codes that must be placed ignore docked
		/// items. Front positions are registered under the docked item's code, so pick filters
		/// match the item rather than the dock.
		/// </summary>
		private void CheckDockTSE(Vector3I pos, Tile t, IDirectorUniverseFacade facade, TileAccessFlags accessFlags)
		{
			TileStateEntityLogic tileStateEntityLogic;
			if (!facade.TryFetchTileStateEntityLogic(pos, accessFlags, ChunkFetchKind.TotemTileRegionBatch, EntityId.NullEntityId, out tileStateEntityLogic))
			{
				return;
			}
			DockTileStateEntityLogic dockTileStateEntityLogic = tileStateEntityLogic as DockTileStateEntityLogic;
			if (dockTileStateEntityLogic == null)
			{
				return;
			}
			List<DockSite> sites = dockTileStateEntityLogic.GetSites();
			foreach (DockSite dockSite in sites)
			{
				if (!dockSite.CanCountToTotems())
				{
					continue;
				}
				ItemStack stack = dockSite.DockedItem.Stack;
				if (stack.IsNull() || stack.Item.Kind != TilePlacerItem.KindCode())
				{
					continue;
				}
				string itemCode = stack.Item.GetItemCode();
				// Reset per site, so each docked item registers its own front position.
				bool registered = false;
				foreach (string category in this._catKeys)
				{
					bool mustBePlaced;
					if (this._catRequiredPlaced.TryGetValue(category, out mustBePlaced) && mustBePlaced)
					{
						continue;
					}
					if (stack.Item.GetCategories().Contains(category))
					{
						if (!registered)
						{
							registered = true;
							this.RegisterObjectFrontPosition(pos, t, facade, itemCode);
							this.RegisterTse(pos, t, facade);
						}
						int catMissing;
						if (this._missingCats.TryGetValue(category, out catMissing))
						{
							catMissing--;
							if (catMissing <= 0)
							{
								this._deadCatKeys.Add(category);
								this._missingCats.Remove(category);
							}
							else
							{
								this._missingCats[category] = catMissing;
							}
						}
						else
						{
							this._deadCatKeys.Add(category);
						}
					}
				}
				int objMissing;
				if (this._missingObjs.TryGetValue(itemCode, out objMissing))
				{
					bool mustBePlaced;
					if (this._objRequiredPlaced.TryGetValue(itemCode, out mustBePlaced) && mustBePlaced)
					{
						continue;
					}
					if (!registered)
					{
						registered = true;
						this.RegisterObjectFrontPosition(pos, t, facade, itemCode);
						this.RegisterTse(pos, t, facade);
					}
					objMissing--;
					if (objMissing <= 0)
					{
						this._missingObjs.Remove(itemCode);
					}
					else
					{
						this._missingObjs[itemCode] = objMissing;
					}
				}
				foreach (string item in this._deadCatKeys)
				{
					this._catKeys.Remove(item);
				}
				this._deadCatKeys.Clear();
			}
		}

		/// <summary>
		/// Only player entities are notified, and only after the first scan is done; totalScratch
		/// is the missing total from before the scan. Only two changes produce a message: 1 to 0,
		/// as when the last required piece is placed, shows completion, and 0 to 1 shows the
		/// building was invalidated. Any other change stays silent.
		/// </summary>
		private void NotifyChange(Entity user, int totalScratch)
		{
			if (user != null && user.PlayerEntityLogic != null && !this._waitingForScan && this._initialScanDone)
			{
				int missingNow = 0;
				foreach (int catCount in this._missingCats.Values)
				{
					missingNow += catCount;
				}
				foreach (int objCount in this._missingObjs.Values)
				{
					missingNow += objCount;
				}
				if (missingNow == 0 && totalScratch == 1)
				{
					Notification notification = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.totem.FurnitureComplete", user.Step, NotificationParams.EmptyParams, false);
					user.PlayerEntityLogic.ShowNotification(notification);
					return;
				}
				if (totalScratch == 0 && missingNow == 1)
				{
					Notification notification = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.totem.BuildingInvalidated", user.Step, NotificationParams.EmptyParams, false);
					user.PlayerEntityLogic.ShowNotification(notification);
				}
			}
		}

		/// <summary>
		/// Hands shop goods to claimed tile entities after a finished scan. It acts only on a
		/// nightly update or for a server-placed totem, whether remembered in _serverPlaced or
		/// polled from the entity on the first scan.
		/// </summary>
		private void HandleShopDockActivations(IDirectorUniverseFacade facade)
		{
			if (this._waitingForScan)
			{
				return;
			}
			bool initialScanDone = this._initialScanDone;
			bool serverPlaced = false;
			// On the first finished scan the original totem entity must still exist; if it is
			// gone, the totem is queued for renewal and nothing is handed out.
			if (!this._initialScanDone)
			{
				Entity entity;
				facade.TryGetEntity(this.ID, out entity);
				if (entity == null)
				{
					Logger.WriteLine(this.Configuration.Code + " lost original totem entity during worldgen.");
					ServerContext.VillageDirector.Village.EnqueueExpiredTotemForRenewal(this);
					return;
				}
				TotemTileStateEntityLogic totemTileStateEntityLogic = entity.Logic as TotemTileStateEntityLogic;
				serverPlaced = totemTileStateEntityLogic.PollServerPlaced();
				this._initialScanDone = true;
			}
			if (!this._nightUpdate && !this._serverPlaced && !serverPlaced)
			{
				return;
			}
			this._serverPlaced = false;
			// Goods for every tier up to the tier GetTier allows are queued per tile code. A pair
			// (item, 2) enqueues the item twice, so two matching entities can each receive one,
			// and a tier of -1 queues nothing.
			int tier = this.GetTier(false);
			for (int i = 0; i <= tier; i++)
			{
				Dictionary<string, Pair<string, int>[]> dictionary = this.Configuration.ShopGoods[i];
				foreach (KeyValuePair<string, Pair<string, int>[]> keyValuePair in dictionary)
				{
					string key = keyValuePair.Key;
					Pair<string, int>[] value = keyValuePair.Value;
					Queue<string> queue;
					if (!this._loots.TryGetValue(key, out queue))
					{
						queue = new Queue<string>();
						this._loots.Add(key, queue);
					}
					foreach (Pair<string, int> pair in value)
					{
						for (int j = 0; j < pair.B; j++)
						{
							queue.Enqueue(pair.A);
						}
					}
				}
			}
			// When the totem is valid, loot-using entities take the next item from the queue for
			// their tile code and are deactivated once it is empty, while other entities are
			// simply activated. When it is invalid, active entities are deactivated. A missing or
			// non-registering entity throws only with a debugger attached.
			foreach (KeyValuePair<EntityId, string> claimedTse in this._claimedTses)
			{
				Entity tseEntity;
				if (facade.TryGetEntity(claimedTse.Key, out tseEntity))
				{
					ITotemRegistration totemRegistration = tseEntity.Logic as ITotemRegistration;
					if (totemRegistration != null)
					{
						if (this._valid)
						{
							if (totemRegistration.UsesLoot())
							{
								Queue<string> queue;
								if (!this._loots.TryGetValue(totemRegistration.GetTileConfig().Code, out queue) || queue.Empty())
								{
									if (totemRegistration.IsActivated())
									{
										totemRegistration.Deactivate();
									}
								}
								else
								{
									totemRegistration.Activate(queue.Dequeue());
								}
							}
							else
							{
								totemRegistration.Activate();
							}
						}
						else if (!this._valid && totemRegistration.IsActivated())
						{
							totemRegistration.Deactivate();
						}
					}
					else if (Debugger.IsAttached)
					{
						throw new Exception();
					}
				}
				else if (Debugger.IsAttached)
				{
					throw new Exception();
				}
			}
			// Goods that were not handed out are dropped, so the next hand-out starts from empty
			// queues.
			foreach (KeyValuePair<string, Queue<string>> loot in this._loots)
			{
				if (loot.Value.Count > 0)
				{
					loot.Value.Clear();
				}
			}
			this._nightUpdate = false;
			// The first-scan flag changed, and Store persists it.
			if (initialScanDone != this._initialScanDone)
			{
				ServerContext.VillageDirector.Village.RequestTotemSave();
			}
		}

		/// <summary>
		/// Claims the tile's state entity for this totem when it supports registration, and records
		/// the claim for HandleShopDockActivations; _claimedTses is cleared at the start of each
		/// scan.
		/// </summary>
		private void RegisterTse(Vector3I pos, Tile tile, IDirectorUniverseFacade facade)
		{
			TileStateEntityLogic tileStateEntityLogic = facade.FetchTileStateEntityLogic(pos, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId);
			ITotemRegistration totemRegistration = tileStateEntityLogic as ITotemRegistration;
			if (totemRegistration == null)
			{
				return;
			}
			if (totemRegistration.TryClaimForTotem(this))
			{
				this._claimedTses.Add(tileStateEntityLogic.Entity.Id, tile.Configuration.Code);
			}
		}

		private void RegisterObjectFrontPosition(Vector3I core, Tile t, IDirectorUniverseFacade facade)
		{
			this.RegisterObjectFrontPosition(core, t, facade, t.Configuration.Code);
		}

		/// <summary>
		/// Finds where a villager can stand to use the object. A tile with a defined front steps
		/// out from that side; a tile without one tries +Z, -Z, +X, then -X and takes the first
		/// that succeeds. Nothing is added if no open tile is found.
		/// </summary>
		private void RegisterObjectFrontPosition(Vector3I core, Tile t, IDirectorUniverseFacade facade, string filterCode)
		{
			Vector3I front = t.Configuration.GetFront(t.Variant());
			Vector3I vector3I = core + front;
			if (front == Vector3I.Zero)
			{
				Vector3I emptyPos;
				if (this.TryFindEmptyTile(core, new Vector3I(0, 0, 1), t, facade, out emptyPos) || this.TryFindEmptyTile(core, new Vector3I(0, 0, -1), t, facade, out emptyPos) || this.TryFindEmptyTile(core, new Vector3I(1, 0, 0), t, facade, out emptyPos) || this.TryFindEmptyTile(core, new Vector3I(-1, 0, 0), t, facade, out emptyPos))
				{
					PathWalkTarget pathWalkTarget = PathWalkTarget.FindGoodTargetFromTilePosition(emptyPos, facade);
					this._tempObjectFrontPositions.Add(new TotemObject
					{
						FrontPosition = pathWalkTarget,
						Code = filterCode,
						TilePos = core
					});
				}
			}
			else
			{
				Vector3I emptyPos;
				if (this.TryFindEmptyTile(core, front, t, facade, out emptyPos))
				{
					PathWalkTarget pathWalkTarget = PathWalkTarget.FindGoodTargetFromTilePosition(emptyPos, facade);
					this._tempObjectFrontPositions.Add(new TotemObject
					{
						FrontPosition = pathWalkTarget,
						Code = filterCode,
						TilePos = core
					});
				}
			}
		}

		/// <summary>
		/// Runs the same four-direction search around the totem tile itself, read synchronously.
		/// Returns false if that tile cannot be read or all four sides are blocked.
		/// </summary>
		public bool TryGetEmptyTileNextToTotem(IDirectorUniverseFacade facade, out PathWalkTarget target)
		{
			target = default(PathWalkTarget);
			Tile emptyTile;
			if (!facade.ReadTile(this._totemLocation, TileAccessFlags.None, ChunkFetchKind.Synchronous, EntityId.NullEntityId, out emptyTile))
			{
				return false;
			}
			Vector3I emptyPos;
			if (this.TryFindEmptyTile(this._totemLocation, new Vector3I(0, 0, 1), emptyTile, facade, out emptyPos) || this.TryFindEmptyTile(this._totemLocation, new Vector3I(0, 0, -1), emptyTile, facade, out emptyPos) || this.TryFindEmptyTile(this._totemLocation, new Vector3I(1, 0, 0), emptyTile, facade, out emptyPos) || this.TryFindEmptyTile(this._totemLocation, new Vector3I(-1, 0, 0), emptyTile, facade, out emptyPos))
			{
				target = PathWalkTarget.FindGoodTargetFromTilePosition(emptyPos, facade);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Walks from start along mod until it reaches a tile without collision. It keeps going
		/// through tiles with the same code as t, so it can step past the rest of a wide object,
		/// and gives up on any other colliding tile or an unreadable one. stepsLeft starts at 4 and
		/// is tested with &gt;= 0, so there are at most 5 steps: after the fifth it is -1.
		/// </summary>
		public bool TryFindEmptyTile(Vector3I start, Vector3I mod, Tile t, IDirectorUniverseFacade facade, out Vector3I emptyPosition)
		{
			emptyPosition = Vector3I.Zero;
			Vector3I pos = start;
			Tile tile;
			int stepsLeft = 4;
			do
			{
				pos += mod;
				Vector3I core;
				if (!facade.FindReadCompoundTileCore(pos, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId, out core, out tile))
				{
					return false;
				}
				if (!tile.Configuration.Collision)
				{
					emptyPosition = pos;
					return true;
				}
				stepsLeft--;
			}
			while (tile.Configuration.Code == t.Configuration.Code && stepsLeft >= 0);
			return false;
		}

		/// <summary>
		/// Expects tiles in the same Y, Z, X order that ScanSurroundings reads. A roof is any
		/// TotemCeiling tile above a non-solid tile, anywhere above the bottom layer; HasRoof is
		/// left unchanged when no roof is required.
		/// </summary>
		public void ScanForRoof(Vector3I from, Vector3I size, Tile[] tiles)
		{
			if (!this.Configuration.RequiresRoof)
			{
				return;
			}
			this.HasRoof = false;
			int tileIndex = 0;
			int layerSize = size.X * size.Z;
			tileIndex += layerSize;
			// Starts one layer above the bottom and reads the tile directly below at tileIndex -
			// layerSize, since one Y layer is size.X * size.Z tiles. Example: a 5x5 footprint gives
			// layerSize = 25, so the first tile checked is index 25 and its floor neighbour is index 0.
			for (int i = from.Y + 1; i < from.Y + size.Y; i++)
			{
				for (int j = from.Z; j < from.Z + size.Z; j++)
				{
					for (int k = from.X; k < from.X + size.X; k++)
					{
						Tile tile = tiles[tileIndex];
						if (tile.Configuration.TotemCeiling)
						{
							Tile floor = tiles[tileIndex - layerSize];
							if (!floor.Configuration.Solid)
							{
								this.HasRoof = true;
								return;
							}
						}
						tileIndex++;
					}
				}
			}
		}

		/// <summary>
		/// Turns the leftover counts into per-tier progress and a tier. Tiers are walked from
		/// highest to lowest, and any unmet need at tier j sets the candidate to j - 1. The result
		/// is one below the lowest unmet tier, or the top tier if every need is met.
		/// </summary>
		public void UpdateDisplayValues(IDirectorUniverseFacade facade)
		{
			if (this._waitingForScan)
			{
				return;
			}
			int i = this.Configuration.Tiers - 1;
			for (int j = this.Configuration.Tiers - 1; j >= 0; j--)
			{
				Dictionary<string, TotemConfiguration.Requirement> tierCats = this.Configuration.CategoryRequirements[j];
				foreach (KeyValuePair<string, TotemConfiguration.Requirement> keyValuePair in tierCats)
				{
					int count = keyValuePair.Value.Count;
					// A key absent from the missing map is fully present.
					int present = count;
					int missing;
					if (this._missingCats.TryGetValue(keyValuePair.Key, out missing))
					{
						// The summed missing count is charged to this tier first, then higher
						// tiers' counts for the same key are credited back. Example: needs of 2 at
						// tier 0 and 3 at tier 1 with 3 found leave 2 missing. Tier 1 gets 3 - 2 =
						// 1 (unmet); tier 0 gets 2 - 2 + 3, capped to 2 (met), so the tier is 0.
						present = count - missing;
						for (int k = j + 1; k < this.Configuration.Tiers; k++)
						{
							TotemConfiguration.Requirement requirement;
							if (this.Configuration.CategoryRequirements[k].TryGetValue(keyValuePair.Key, out requirement))
							{
								present += requirement.Count;
								if (present >= count)
								{
									present = count;
									break;
								}
							}
						}
					}
					// Clamps to zero when more is missing than this tier's own count.
					if (present < 0)
					{
						present = 0;
					}
					if (present != count)
					{
						i = j - 1;
					}
					this.RequiredCats[j][keyValuePair.Key] = new Pair<int, TotemConfiguration.Requirement>(present, keyValuePair.Value);
				}
				Dictionary<string, TotemConfiguration.Requirement> tierObjs = this.Configuration.ObjectRequirements[j];
				foreach (KeyValuePair<string, TotemConfiguration.Requirement> keyValuePair in tierObjs)
				{
					int count = keyValuePair.Value.Count;
					int present = count;
					int missing;
					if (this._missingObjs.TryGetValue(keyValuePair.Key, out missing))
					{
						present = count - missing;
						for (int l = j + 1; l < this.Configuration.Tiers; l++)
						{
							TotemConfiguration.Requirement requirement;
							if (this.Configuration.ObjectRequirements[l].TryGetValue(keyValuePair.Key, out requirement))
							{
								present += requirement.Count;
								if (present >= count)
								{
									present = count;
									break;
								}
							}
						}
					}
					if (present < 0)
					{
						present = 0;
					}
					if (present != count)
					{
						i = j - 1;
					}
					this.RequiredTiles[j][keyValuePair.Key] = new Pair<int, TotemConfiguration.Requirement>(present, keyValuePair.Value);
				}
			}
			// When required, the roof and away-from-town rules drop the tier to -1 regardless of
			// the counts.
			if ((this.HasRoof || !this.Configuration.RequiresRoof) && (this.IsAwayFromTown || !this.Configuration.AwayFromTown))
			{
				this._tier = i;
			}
			else
			{
				this._tier = -1;
			}
			// Overlapping another totem also invalidates the building.
			this.HasCollision = false;
			if (this.Configuration.NoOverlap && ServerContext.VillageDirector.Village.TotemNoOverlap(this))
			{
				this.HasCollision = true;
				this._tier = -1;
			}
			if (this.Configuration.DontOverlapAny && ServerContext.VillageDirector.Village.TotemCollides(this))
			{
				this.HasCollision = true;
				this._tier = -1;
			}
			this._valid = (this._tier > -1);
			if (this._valid)
			{
				// Records with the village that this building code has been valid.
				ServerContext.VillageDirector.Village.RegisterBuildingAsExisted(this.Configuration.Code);
			}
			// Swaps in the scan's new front positions; the old list becomes the temp list, which
			// is cleared when the next scan starts.
			List<TotemObject> tempObjectFrontPositions = this._tempObjectFrontPositions;
			this._tempObjectFrontPositions = this._objectFrontPositions;
			this._objectFrontPositions = tempObjectFrontPositions;
		}

		/// <summary>
		/// Caps the tile tier by building requirements, each a code plus a minimum tier that some
		/// valid village totem must meet. Example: with _tier 2 and a tier-1 requirement unmet, it
		/// returns 0. With updateRequirements, every key of each visited tier stores the matching
		/// totem's own tier, or -1, in _buildingRequirements; tiers after the first failing one are
		/// not visited.
		/// </summary>
		public int GetTier(bool updateRequirements = false)
		{
			int reachedTier = -1;
			bool allMet = true;
			for (int i = 0; i <= this._tier; i++)
			{
				reachedTier = i;
				foreach (KeyValuePair<string, TotemConfiguration.Requirement> keyValuePair in this.Configuration.BuildingRequirements[i])
				{
					Totem totem;
					if (!ServerContext.VillageDirector.Village.TryGetValidTotemThatMeetsTier(keyValuePair.Key, keyValuePair.Value.Count, out totem))
					{
						reachedTier = i - 1;
						allMet = false;
						if (!updateRequirements)
						{
							break;
						}
					}
					if (updateRequirements)
					{
						this._buildingRequirements[i][keyValuePair.Key] = new Pair<int, TotemConfiguration.Requirement>((totem != null) ? totem.GetTier(false) : -1, keyValuePair.Value);
					}
				}
				if (!allMet)
				{
					break;
				}
			}
			return reachedTier;
		}

		/// <summary>
		/// Unlike GetTier, this answers for one given tier. It returns false if the tiles do not
		/// reach that tier; otherwise every building requirement from tier 0 up to it must be met.
		/// </summary>
		public bool MeetsTierRequirements(int tier)
		{
			if (tier > this._tier)
			{
				return false;
			}
			for (int i = 0; i <= tier; i++)
			{
				foreach (KeyValuePair<string, TotemConfiguration.Requirement> keyValuePair in this.Configuration.BuildingRequirements[i])
				{
					Totem totem;
					if (!ServerContext.VillageDirector.Village.TryGetValidTotemThatMeetsTier(keyValuePair.Key, keyValuePair.Value.Count, out totem))
					{
						return false;
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Bottom centre of the region: with centre (10, 5, 10) and region (3, 2, 3) it is (10, 3,
		/// 10).
		/// </summary>
		public Vector3I GetStructurePlacementOrigin()
		{
			return new Vector3I(this._scanCentre.X, this._scanCentre.Y - this._region.Y, this._scanCentre.Z);
		}

		/// <summary>
		/// Exports the region to the local content directory under the last dot-separated part of
		/// the code (a.b.hut gives hut), then removes every tile with the unbreakable override. The
		/// export must come first, or the file would hold an emptied region. The first tile that
		/// cannot be removed throws, naming its code when its core can be read.
		/// </summary>
		public void SaveAndClearRegion(EntityUniverseFacade facade)
		{
			Vector3I min = this._scanCentre - this._region;
			Vector3I max = this._scanCentre + this._region;
			string shortName = this.Configuration.Code.Substring(this.Configuration.Code.LastIndexOf('.') + 1);
			ImportExportHelper.Export(GameContext.ContentLoader.LocalContentDirectory, shortName, facade, min, max);
			for (int i = this._scanCentre.Y - this._region.Y; i <= this._scanCentre.Y + this._region.Y; i++)
			{
				for (int j = this._scanCentre.Z - this._region.Z; j <= this._scanCentre.Z + this._region.Z; j++)
				{
					for (int k = this._scanCentre.X - this._region.X; k <= this._scanCentre.X + this._region.X; k++)
					{
						Vector3I pos = new Vector3I(k, i, j);
						string text;
						if (!facade.CanRemoveTile(null, pos, TileAccessFlags.OverrideUnbreakable | TileAccessFlags.SynchronousWait, ChunkFetchKind.Synchronous, EntityId.NullEntityId, out text))
						{
							Vector3I core;
							Tile tile;
							if (!facade.FindReadCompoundTileCore(pos, TileAccessFlags.OverrideUnbreakable, ChunkFetchKind.Synchronous, EntityId.NullEntityId, out core, out tile))
							{
								throw new Exception("Unable to read tile core at: " + pos + " notification: " + text);
							}
							throw new Exception(string.Concat(new object[]
							{
								"Unable to remove tile ",
								tile.Configuration.Code,
								" at: ",
								pos,
								" notification: ",
								text
							}));
						}
						else
						{
							facade.RemoveTile(null, pos, TileAccessFlags.OverrideUnbreakable | TileAccessFlags.SynchronousWait, ChunkFetchKind.Synchronous, EntityId.NullEntityId);
						}
					}
				}
			}
		}

		/// <summary>
		/// Clears the region, repairing stray compound fillers that cannot be removed and throwing
		/// on any other blocked tile. Then it imports the file written by SaveAndClearRegion,
		/// placed at the region's minimum corner.
		/// </summary>
		public void ClearAndRestoreSavedRegion(EntityUniverseFacade facade)
		{
			Console.WriteLine("Restoring previous structure at: " + this.Configuration.Code);
			Vector3I min = this._scanCentre - this._region;
			Vector3I max = this._scanCentre + this._region;
			Vector3I origin = Vector3I.Min(min, max);
			for (int i = this._scanCentre.Y - this._region.Y; i <= this._scanCentre.Y + this._region.Y; i++)
			{
				for (int j = this._scanCentre.Z - this._region.Z; j <= this._scanCentre.Z + this._region.Z; j++)
				{
					for (int k = this._scanCentre.X - this._region.X; k <= this._scanCentre.X + this._region.X; k++)
					{
						Vector3I pos = new Vector3I(k, i, j);
						if (!facade.CanRemoveTile(null, pos, TileAccessFlags.OverrideUnbreakable | TileAccessFlags.SynchronousWait, ChunkFetchKind.Synchronous, EntityId.NullEntityId))
						{
							Logger.WriteLine("Cannot remove tile at: " + pos + ". Checking to see if stray compound first.");
							Tile tile;
							if (!facade.ReadTile(pos, TileAccessFlags.SynchronousWait, ChunkFetchKind.Synchronous, EntityId.NullEntityId, out tile))
							{
								throw new Exception("Unable to read and remove tile at :" + pos);
							}
							if (!tile.Configuration.CompoundFiller)
							{
								throw new Exception("Unable to remove non compound tile at :" + pos);
							}
							facade.FixUpBrokenCompoundTile(pos, ChunkFetchKind.Synchronous, EntityId.NullEntityId);
						}
						else
						{
							facade.RemoveTile(null, new Vector3I(k, i, j), TileAccessFlags.OverrideUnbreakable | TileAccessFlags.SynchronousWait, ChunkFetchKind.Synchronous, EntityId.NullEntityId);
						}
					}
				}
			}
			string text = this.Configuration.Code.Substring(this.Configuration.Code.LastIndexOf('.') + 1) + Core.Constants.ImportExportFileExtension;
			ImportExportHelper.Import(GameContext.ContentLoader.LocalContentDirectory + text, facade, origin, true);
		}

		/// <summary>
		/// Takes the signed XZ angle between the direction from the totem to the scan centre and
		/// the structure's front marker, wrapped into [0, 2π). It buckets the angle into quarter
		/// turns centred on 0, π/2, π and 3π/2, returning 1, 0, 3 and 2 in that order. Example:
		/// equal directions give angle 0 and return 1.
		/// </summary>
		public uint GetOrientation(StructureTemplate structure)
		{
			Vector3I toCentre = (this._scanCentre - this._totemLocation).Normalized();
			Vector3I front = structure.Markers[StructureTemplate.Marker.Front].First<Vector3I>().Normalized();
			Vector2I toCentreXZ = new Vector2I(toCentre.X, toCentre.Z);
			Vector2I frontXZ = new Vector2I(front.X, front.Z);
			int dot = toCentreXZ.X * frontXZ.X + toCentreXZ.Y * frontXZ.Y;
			int cross = toCentreXZ.X * frontXZ.Y - toCentreXZ.Y * frontXZ.X;
			double angle = Math.Atan2(cross, dot);
			angle = angle.Wrap(0.0, 6.283185307179586);
			if (angle < 0.7853981633974483 || angle > 5.497787143782138)
			{
				return 1U;
			}
			if (angle < 2.356194490192345)
			{
				return 0U;
			}
			if (angle < 3.9269908169872414)
			{
				return 3U;
			}
			return 2U;
		}

		/// <summary>
		/// With update set, first refreshes the per-requirement tiers through GetTier; otherwise
		/// returns whatever the last refresh left.
		/// </summary>
		public Dictionary<string, Pair<int, TotemConfiguration.Requirement>>[] GetBuildingRequirements(bool update)
		{
			if (update)
			{
				this.GetTier(update);
			}
			return this._buildingRequirements;
		}

		public Vector3I Location()
		{
			return this._totemLocation;
		}

		/// <summary>
		/// False while a scan is pending, so the tier and front positions may be from an earlier
		/// scan.
		/// </summary>
		public bool Ready()
		{
			return !this._waitingForScan;
		}

		/// <summary>
		/// True when any tier up to the current tile tier has shop goods; a tier of -1 gives false.
		/// </summary>
		public bool IsSellingItems()
		{
			for (int i = 0; i <= this._tier; i++)
			{
				if (this.Configuration.ShopGoods[i].Count > 0)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Persisted through a village save when a director exists.
		/// </summary>
		public void SetAreaBreakable(bool breakable)
		{
			this.AreaBreakable = breakable;
			if (ServerContext.VillageDirector != null)
			{
				ServerContext.VillageDirector.Village.RequestTotemSave();
			}
		}

		/// <summary>
		/// Tiles outside the inclusive region box are breakable as far as this totem is concerned.
		/// </summary>
		public bool CanBreakTile(Vector3I tile)
		{
			return this.AreaBreakable || tile.X < this._scanCentre.X - this._region.X || tile.X > this._scanCentre.X + this._region.X || tile.Y < this._scanCentre.Y - this._region.Y || tile.Y > this._scanCentre.Y + this._region.Y || tile.Z < this._scanCentre.Z - this._region.Z || tile.Z > this._scanCentre.Z + this._region.Z;
		}

		public void DisposeCaches()
		{
			this._tileRegionBatch.Reset();
		}

		public void GetMinMaxVolumeVectors(out Vector3I min, out Vector3I max)
		{
			min = this._scanCentre - this._region;
			max = this._scanCentre + this._region;
		}

		/// <summary>
		/// One usable object found by a scan: where to stand, which tile it sits at, and the code
		/// that pick filters match (the docked item's code for docks).
		/// </summary>
		private struct TotemObject
		{
			public PathWalkTarget FrontPosition;

			public Vector3I TilePos;

			public string Code;
		}
	}
}
