/*
 * Implements a tool whose main click queues the player rename action. It keeps no state of its
 * own. Restoring forces the tool code into the blob, and every PlayerRenamer matches every other
 * one.
 */
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Tiles;
using Dornenor.EntityActions;
using Dornenor.Client;
using Dornenor.Collections;


namespace Dornenor.Items
{
    internal class PlayerRenamer : Item
    {
        internal readonly PlayerRenamerBuilder Builder;

        public PlayerRenamer(PlayerRenamerBuilder builder) : base(builder.Kind())
        {
            Builder = builder;
        }

        public override void Update(Entity entity, Timestep step, EntityUniverseFacade entityUniverseFacade)
        {
            
        }

        protected override void AssignFrom(Item item)
        {
        }

        public override void Restore(ItemConfiguration configuration, Blob blob)
        {
            // The code is written into the blob first. A configuration built from the blob below
            // therefore always carries the PlayerRenamer tool code, whatever the blob held before.
            blob.SetString("code", "dornenor.item.tool.PlayerRenamer");
            if(configuration == null)
                configuration = new ItemConfiguration(blob, false, false);
            base.Restore(configuration, blob);
        }

        /// <summary>
        /// Only a fresh main press acts, queuing RenamePlayerAction through the entity's action
        /// facade; alt input is ignored.
        /// </summary>
        public override void Control(Entity entity, EntityUniverseFacade facade, ControlState main, ControlState alt)
        {
            if (main.DownClick)
            {
                entity.Logic.ActionFacade.NextAction(RenamePlayerAction.KindCode());
            }
        }

        public override ItemRenderer FetchRenderer()
        {
            return Builder.Renderer;
        }

        public override bool PlacementTilePreview(AvatarController avatar, Entity entity, Universe universe, Vector3IMap<Tile> previews)
        {
            return false;
        }

        public override bool Same(Item item)
        {
            return (item is PlayerRenamer);
        }

        public override bool HasAssociatedToolComponent(Components components)
        {
            return false;
        }

        /// <summary>
        /// Always reports the Rename verb without checking the looked-at entity.
        /// </summary>
        public override bool TryResolveMainInteractVerb(Entity entity, EntityUniverseFacade facade, Entity lookedAtEntity, out string verb)
        {
            verb = "controlHint.verb.Rename";
            return true;
        }
    }
}
