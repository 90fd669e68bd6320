/*
 * Defines the shears item: a main-button click queues the shears entity action, and a shearable
 * farm animal that modding rules let the entity interact with offers the configured interact verb.
 * It never previews tile placement, counts as the same item as other shears with an equal item
 * code, and renders through the builder's shared renderer.
 */
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Collections;
using Dornenor.Draw;
using Dornenor.EntityActions;
using Dornenor.Farming;
using Dornenor.FarmAnimals;
using Dornenor.Logic;
using Dornenor.Rendering;
using Dornenor.Tiles;

namespace Dornenor.Items.FarmAnimals
{
	internal class ShearsTool : Item
	{
		private readonly ShearsToolBuilder _builder;

		public ShearsTool(ShearsToolBuilder builder)
			: base(builder.Kind()) => _builder = builder;

		public override void Update(Entity entity, Timestep step, EntityUniverseFacade facade) { }

		public override void Control(Entity entity, EntityUniverseFacade facade, ControlState main, ControlState alt)
		{
			if (main.DownClick)
				entity.Logic.ActionFacade.NextAction(ShearsEntityAction.KindCode());
		}

		protected override void AssignFrom(Item item)
		{
			// The cast fails for any item that is not a ShearsTool.
			var shearsTool = (ShearsTool)item;
			Configuration = shearsTool.Configuration;
		}

		public override ItemRenderer FetchRenderer() => _builder.Renderer;

		public override bool PlacementTilePreview(AvatarController avatar, Entity entity, Universe universe,
			Vector3IMap<Tile> previews) => false;

		public override bool Same(Item item) => item is ShearsTool && item.GetItemCode() == GetItemCode();

		public override bool HasAssociatedToolComponent(Components components) => false;

		public override bool TryResolveMainInteractVerb(Entity entity, EntityUniverseFacade facade, Entity lookedAtEntity,
			out string verb)
		{
			verb = null;
			var farmAnimal = lookedAtEntity.Logic as FarmAnimalEntityLogic;
			// No verb is given when the looked-at entity is not a farm animal, cannot be sheared
			// now, or is blocked by the modding controller.
			if (farmAnimal == null || !farmAnimal.IsShearable() ||
					!GameContext.ModdingController.CanInteractWithEntity(entity, lookedAtEntity)) return false;
			verb = Configuration.InteractVerb;
			return true;
		}

	}
}
