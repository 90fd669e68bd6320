/*
 * Callbacks a mod receives around game context initialization, deinitialization and reload, and
 * before and after each universe update. It also answers boolean checks on whether an entity may
 * place, replace or remove a tile at a location under the given access flags.
 */
using System;
using Plukit.Base;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Tiles;

namespace Dornenor.Modding {
	public interface IModHook : IDisposable {
		void GameContextInitializeInit();
		void GameContextInitializeBefore();
		void GameContextInitializeAfter();
		void GameContextDeinitialize();
		void GameContextReloadBefore();
		void GameContextReloadAfter();
		void UniverseUpdateBefore(Universe universe, Timestep step);
		void UniverseUpdateAfter();
		bool CanPlaceTile(Entity entity, Vector3I location, Tile tile, TileAccessFlags accessFlags);
		bool CanReplaceTile(Entity entity, Vector3I location, Tile tile, TileAccessFlags accessFlags);
		bool CanRemoveTile(Entity entity, Vector3I location, TileAccessFlags accessFlags);
	}
}
