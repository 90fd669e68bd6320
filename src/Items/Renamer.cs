/*
 * Implements a tool whose main click queues the entity rename action. It keeps no state and forces
 * its tool code into the blob on restore. It offers the Rename hint only when the player looks at
 * a farm animal.
 */
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Tiles;
using Dornenor.EntityActions;
using Dornenor.Client;
using Dornenor.Collections;


namespace Dornenor.Items
{
    internal class Renamer : Item
    {
        internal readonly RenamerBuilder Builder;

        public Renamer(RenamerBuilder builder) : base(builder.Kind())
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
            // The code is overwritten before any configuration is built from the blob, so that
            // configuration always carries the Renamer tool code.
            blob.SetString("code", "dornenor.item.tool.Renamer");
            if(configuration == null)
                configuration = new ItemConfiguration(blob, false, false);
            base.Restore(configuration, blob);
        }

        public override void Control(Entity entity, EntityUniverseFacade facade, ControlState main, ControlState alt)
        {
            // A fresh main press queues RenameEntityAction through the entity's action facade.
            if (main.DownClick)
            {
                entity.Logic.ActionFacade.NextAction(RenameEntityAction.KindCode());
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
            return (item is Renamer);
        }

        public override bool HasAssociatedToolComponent(Components components)
        {
            return false;
        }

        /// <summary>
        /// Entities without farm animal logic fall back to the base verb resolution. Farm animals
        /// get the Rename verb and a true result.
        /// </summary>
        public override bool TryResolveMainInteractVerb(Entity entity, EntityUniverseFacade facade, Entity lookedAtEntity, out string verb)
        {
            if (lookedAtEntity.FarmAnimalEntityLogic == null)
            {
                return base.TryResolveMainInteractVerb(entity, facade, lookedAtEntity, out verb);
            }
            verb = "controlHint.verb.Rename";
            return true;
        }
    }
}
