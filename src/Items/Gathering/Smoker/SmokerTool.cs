/*
 * The smoker item is used on apiary tiles. Control queues a SmokerEntityAction while the main
 * button is held. Hit stores the compound core of the looked-at tile in _lookingAt and reports
 * whether it is an apiary. Smoke then starts from that stored spot, so it relies on Hit having
 * run. The smoker never previews placement and is never the associated tool for any components.
 */
using Plukit.Base;
using Dornenor.Client;
using Dornenor.EntityActions;
using Dornenor.Gatherables;
using Dornenor.Items.ItemComponents;
using Dornenor.Logic;
using Dornenor.Tiles;
using Dornenor.TileStates;

namespace Dornenor.Items.Gathering.Smoker
{
    internal sealed class SmokerTool : Item
    {
        private Vector3I _lookingAt;
        private readonly SmokerToolBuilder _builder;

        public SmokerTool(SmokerToolBuilder builder) : base(builder.Kind())
        {
            _builder = builder;
        }

        public override void Update(Entity entity, Timestep step, EntityUniverseFacade facade)
        {}

        public override void Control(Entity entity, EntityUniverseFacade facade, ControlState main, ControlState alt)
        {
            if (main.Down) entity.Logic.ActionFacade.NextAction(SmokerEntityAction.KindCode());
        }

        public bool Hit(Entity entity, EntityUniverseFacade facade)
        {
            // No tile under the cursor means no hit, and _lookingAt keeps whatever LookingAtTile
            // wrote.
            if (!entity.Logic.ItemFacade.LookingAtTile(out _lookingAt, out var unused)) return false;
            return facade.FindReadCompoundTileCore(_lookingAt, TileAccessFlags.None, ChunkFetchKind.PlayerAction,
                EntityId.NullEntityId, out _lookingAt, out var tile)
                   && tile.Configuration.Components.GetOrDefault<ApiaryComponent>() != null;
        }

        public void Smoke(Entity entity, EntityUniverseFacade facade)
        {
            // The core is resolved and the apiary check repeated against the world as it is now,
            // not as it was at Hit.
            if (!facade.FindReadCompoundTileCore(_lookingAt, TileAccessFlags.None, ChunkFetchKind.PlayerAction,
                EntityId.NullEntityId, out _lookingAt, out var tile)) return;
            if (tile.Configuration.Components.GetOrDefault<ApiaryComponent>() == null) return;
            if (!facade.TryFetchTileStateEntityLogic(_lookingAt, TileAccessFlags.None, ChunkFetchKind.PlayerAction,
                EntityId.NullEntityId, out var logic)) return;
            // A tile-state logic of any other type ends the call silently. Only
            // ApiaryTileStateEntityLogic receives the use.
            if (!(logic is ApiaryTileStateEntityLogic tileStateEntityLogic)) return;
            tileStateEntityLogic.UseItem(entity, facade, _lookingAt);
        }

        protected override void AssignFrom(Item item)
        {
            var smokerTool = (SmokerTool) item;
            Configuration = smokerTool.Configuration;
        }

        public override ItemRenderer FetchRenderer()
        {
            return _builder.Renderer.ReadyRenderer(this);
        }

        public override bool PlacementTilePreview(AvatarController avatar, Entity entity, Universe universe,
            Collections.Vector3IMap<Tile> previews)
        {
            return false;
        }

        public override bool Same(Item item)
        {
            return item is SmokerTool && item.GetItemCode() == GetItemCode();
        }

        public override bool HasAssociatedToolComponent(Components components)
        {
            return false;
        }

        public override bool TryResolveMainInteractVerb(Entity entity, EntityUniverseFacade facade, Vector3I location,
            TileConfiguration lookedAtTile, out string verb)
        {
            verb = null;
            // The configuration passed in is checked directly, without the compound-core lookup
            // that Hit does.
            if (!lookedAtTile.Components.Contains<ApiaryComponent>()) return false;
            verb = Configuration.InteractVerb;
            return true;
        }
    }
}
