/*
 * Tracks one clock tile and turns the day-night phase into hand angles. Each Update rereads the
 * tile: if its configuration or variant changed, the entity is marked done; otherwise the offset,
 * rotation and both hand phases are refreshed. Once done, PostUpdate removes the matching tile and
 * the entity, and IsLingering reports done so the painter stops drawing and sounding. Store and
 * Restore mirror the fields through _blob. StorePersistenceData writes a constructData blob that
 * RestoreFromPersistedData replays through Entity.Construct.
 */
namespace Dornenor.TileStates;

using Plukit.Base;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Tiles;

internal sealed class ClockTileStateEntityLogic : TileStateEntityLogic, IFrameAnimatedLogic {
	internal ClockComponentBuilder.ClockComponent ClockComponent;

	/// <summary>
	/// Each phase is a fraction of a full turn; the painter multiplies it by 2π.
	/// </summary>
	internal float HoursPhase;
	internal float MinutesPhase;

	internal uint Rotation;

	private bool _done;
	private TileConfiguration _configuration;
	private uint _variant;
	private Vector3F _tileSubvoxelOffset;
	/// <summary>
	/// Cleared in PreUpdate and set by BeingLookedAt, so it is true only during the tick in which
	/// the clock was looked at.
	/// </summary>
	private bool _lookedAt;

	public ClockTileStateEntityLogic(Entity entity) : base(entity) {
		Entity.Physics.PriorityChunkRadius(0, ChunkFetchKind.NonPlayerEntityChunkRadiusHint, EntityId.NullEntityId);
	}

	public override void PreUpdate(Timestep timestep, EntityUniverseFacade universe) {
		_lookedAt = false;
	}

	/// <summary>
	/// Shifts the day phase so that the midday value lands on 0. For example, day phase 0.515 gives
	/// 0.515 - 0.14 = 0.375, and 0.375 - 6/16 = 0, the value the painter treats as midday.
	/// </summary>
	private static float ToClockPhase(float phase) {
		return (phase - 0.14f).Wrap(0, 1) - (6f / 16f);
	}

	/// <summary>
	/// Rounds to two decimals so the hands step by 0.01 of a turn; for example, 0.12345 becomes
	/// 0.12. Math.Round rounds midpoints to even.
	/// </summary>
	public static float TickRounding(float phase) {
		return (float)System.Math.Round(phase, 2);
	}

	public override void Update(Timestep timestep, EntityUniverseFacade universe) {
		// If the tile cannot be read, the phases keep their last values.
		if (!universe.ReadTile(Location, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId,
			    out Tile tile))
			return;

		if (tile.Configuration != _configuration || _variant != tile.Variant()) {
			_done = true;
		} else {
			universe.TileOffset(tile, Location, TileAccessFlags.None, ChunkFetchKind.LivingWorld,
				EntityId.NullEntityId, out Vector3F offset, 0);
			_tileSubvoxelOffset = offset;
			Rotation = tile.Configuration.Rotation(tile.Variant());
			float clockPhase = ToClockPhase(universe.DayNightCycle().Phase);
			HoursPhase = clockPhase;
			// The minutes hand turns 24 times for each turn of the hours hand.
			MinutesPhase = clockPhase * 24;

			if (ClockComponent.Tick) {
				HoursPhase = TickRounding(HoursPhase);
				MinutesPhase = TickRounding(MinutesPhase);
			}

			// Doubling happens after rounding, so twelve-hour hands make two turns a day and step
			// by 0.02 when ticking.
			if (ClockComponent.TwelveHourTime) {
				HoursPhase *= 2;
			}
		}
	}

	public override void PostUpdate(Timestep timestep, EntityUniverseFacade universe) {
		if (!_done) return;

		if (universe.ReadTile(Location, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId,
			    out Tile tile)) {
			if (tile.Configuration == _configuration && _variant == tile.Variant()) {
				universe.RemoveTile(Entity, Location, TileAccessFlags.None, ChunkFetchKind.LivingWorld,
					EntityId.NullEntityId);
			}
		}

		// The entity is removed even when the tile cannot be read; the tile itself is removed only
		// if it still matches.
		universe.RemoveEntity(Entity.Id);
	}

	public override void Store() {
		base.Store();
		_blob.SetString("tile", _configuration.Code);
		_blob.FetchBlob("location").SetVector3I(Location);
		_blob.SetLong("variant", _variant);
		_blob.SetBool("done", _done);

		_blob.SetDouble("hoursPhase", HoursPhase);
		_blob.SetDouble("minutesPhase", MinutesPhase);
		_blob.SetLong("rotation", Rotation);
		_blob.FetchBlob("tileSubvoxelOffset").SetVector3F(_tileSubvoxelOffset);
	}

	public override void Restore() {
		base.Restore();
		_configuration = GameContext.TileDatabase.GetTileConfiguration(_blob.GetString("tile"));
		ClockComponent = _configuration.Components.GetOrDefault<ClockComponentBuilder.ClockComponent>();

		Location = _blob.FetchBlob("location").GetVector3I();
		_variant = (uint)_blob.GetLong("variant");
		_done = _blob.GetBool("done");

		HoursPhase = (float)_blob.GetDouble("hoursPhase");
		MinutesPhase = (float)_blob.GetDouble("minutesPhase");
		Rotation = (uint)_blob.GetLong("rotation");
		// Without a stored offset, the current offset value is kept.
		if (_blob.Contains("tileSubvoxelOffset")) {
			_tileSubvoxelOffset = _blob.GetBlob("tileSubvoxelOffset").GetVector3F();
		}
	}

	public override void Construct(Blob arguments, EntityUniverseFacade entityUniverseFacade) {
		_configuration = GameContext.TileDatabase.GetTileConfiguration(arguments.GetString("tile"));
		ClockComponent = _configuration.Components.GetOrDefault<ClockComponentBuilder.ClockComponent>();

		// Main must index an existing alt, from 0 to AltsCount - 1; a tile with two alts accepts
		// only 0 or 1.
		if (ClockComponent.Main < 0 || ClockComponent.Main >= _configuration.AltsCount) {
			throw new System.Exception("ClockComponent clockAlt cannot exceed the number of available alts for the clock: " + _configuration.Code);
		}

		Location = arguments.FetchBlob("location").GetVector3I();
		_variant = (uint)arguments.GetLong("variant");

		// The entity is placed at the given position with zero velocity and no physics.
		Entity.Physics.Construct(arguments.FetchBlob("position").GetVector3D(), Vector3D.Zero);
		Entity.Physics.MakePhysicsless();
	}

	public Vector3I GetLocation() {
		return Location;
	}

	public uint GetVariant() {
		return _variant;
	}

	public TileConfiguration GetTileConfig() {
		return _configuration;
	}

	public Vector3F GetTileSubvoxelOffset() {
		return _tileSubvoxelOffset;
	}

	public override void Bind() {
	}

	public override bool Interactable() {
		return false;
	}

	public override void Interact(Entity entity, EntityUniverseFacade facade, ControlState main, ControlState alt) {
	}

	public override bool CanChangeActiveItem() {
		return true;
	}

	public override bool IsPersistent() {
		return true;
	}

	public override void StorePersistenceData(Blob data) {
		base.StorePersistenceData(data);

		var constructData = data.FetchBlob("constructData");
		constructData.SetString("tile", _configuration.Code);
		constructData.FetchBlob("location").SetVector3I(Location);
		constructData.SetLong("variant", _variant);
		// These keys match what Construct reads, and the position comes from the current physics
		// position.
		constructData.FetchBlob("position").SetVector3D(Entity.Physics.Position);

		data.SetBool("done", _done);
		data.SetDouble("hoursPhase", HoursPhase);
		data.SetDouble("minutesPhase", MinutesPhase);
	}

	public override void RestoreFromPersistedData(Blob data, EntityUniverseFacade facade) {
		// Construct runs first so that configuration, component and location exist before the base
		// and phase restore.
		Entity.Construct(data.GetBlob("constructData"), facade);
		base.RestoreFromPersistedData(data, facade);

		_done = data.GetBool("done");
		HoursPhase = (float)data.GetDouble("hoursPhase", 0);
		MinutesPhase = (float)data.GetDouble("minutesPhase", 0);
	}

	public override bool IsLingering() {
		return _done;
	}

	public override void KeepAlive() {
	}

	public override void BeingLookedAt(Entity entity) {
		_lookedAt = true;
	}

	public override bool IsBeingLookedAt() {
		return _lookedAt;
	}
}
