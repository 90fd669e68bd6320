/*
 * Operations on dirt tile logic: hoeing, watering, planting seeds, breaking, harvesting and
 * instantly growing plants. Each operation takes the acting entity, the universe facade and an
 * integer delay. Planting, harvesting and growing return a bool, and harvesting and growing also
 * take a chunk fetch kind. Separate methods give particle colors for dirt and plant interactions.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Dornenor.Farming;
using Dornenor.Items;
using Dornenor.Logic;

namespace Dornenor.TileStates {
	public interface IDirtLogic {
		void HoeDirt(Entity entity, EntityUniverseFacade facade, int delay);
		void WaterDirt(Entity entity, EntityUniverseFacade facade, int delay);
		bool PlacePlantSeed(Entity entity, EntityUniverseFacade facade, int delay, PlantConfiguration plant, Item tool, bool notificationSuppression);
		void BreakPlant(Entity entity, EntityUniverseFacade facade, int delay);
		bool HarvestPlant(Entity entity, EntityUniverseFacade facade, int delay, List<ItemStack> items, ChunkFetchKind kind);
		bool InstantlyGrowPlant(Entity entity, EntityUniverseFacade facade, int delay, Item tool, ChunkFetchKind kind);
		Color InteractParticleColor();
		Color PlantInteractParticleColor();
	}
}
