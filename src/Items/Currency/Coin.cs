/*
 * Defines the coin item, which has no per-tick or control behaviour and is picked up when
 * interacted with; its renderer comes from the CoinBuilder that created it.
 */
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Collections;
using Dornenor.Draw;
using Dornenor.EntityActions;
using Dornenor.Logic;
using Dornenor.Rendering;
using Dornenor.Tiles;

namespace Dornenor.Items.Currency
{
	sealed class Coin : Item
	{
		private readonly CoinBuilder _builder;

		public Coin(CoinBuilder builder, ItemConfiguration config, Blob blob)
			: base("dornenor.item.Coin")
		{
			_builder = builder;
			// Restoring in the constructor gives a new coin its configuration and blob state
			// immediately.
			Restore(config, blob);
		}

		public override void Update(
			Entity entity,
			Timestep step,
			EntityUniverseFacade entityUniverseFacade)
		{
		}

		public override void Control(
			Entity entity,
			EntityUniverseFacade facade,
			ControlState main,
			ControlState alt)
		{
		}

		protected override void AssignFrom(Item item)
		{
			// The cast throws if a non-coin is passed, and only the configuration is copied.
			var coin = (Coin)item;
			Configuration = coin.Configuration;
		}

		public override bool PlacementTilePreview(
			AvatarController avatar,
			Entity entity,
			Universe universe,
			Vector3IMap<Tile> previews)
		{
			return false;
		}

		public override ItemRenderer FetchRenderer() => _builder.Renderer;
		/// <summary>
		/// Coins count as the same item only when their codes match, like the tools.
		/// </summary>
		public override bool Same(Item item) => item is Coin coin && coin.Configuration.Code == Configuration.Code;

		public override bool OnInteract(
			Entity entity,
			EntityUniverseFacade facade,
			ControlState main,
			ControlState alt)
		{
			entity.Logic.ActionFacade.NextAction(PickupItemEntityAction.KindCode());
			// Pickup is queued as the entity's next action rather than done here.
			return false;
		}

		public override bool HasAssociatedToolComponent(Components components) => false;
	}
}
