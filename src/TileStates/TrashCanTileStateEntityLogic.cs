/*
 * Trash can behaviour on top of dock logic: items can be docked, and TrashContents discards them
 * all at once. The empty effect plays only when at least one site held items.
 */
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Docks;
using Dornenor.Effects;
using Dornenor.Logic;
using Dornenor.Tiles;
using Dornenor.TileStates.Docks;

namespace Dornenor.TileStates {
    public sealed class TrashCanTileStateEntityLogic : DockTileStateEntityLogic {
        public TrashCanTileStateEntityLogic(Entity entity) : base(entity) {
        }

        protected override void AddSite(DockSiteConfiguration site) {
            // Site ids count up from 0 in the order sites are added, because each takes the
            // current list size.
            this._dockSites.Add(new DockSite(this.Entity,
                new DockSiteId(this.Entity.Id, this._dockSites.Count), site));
        }

        public override bool SuppressInteractVerb(Entity interacter) {
            // With nothing docked, the interact verb is hidden and the cursor uses the plain
            // colour.
            return !this.HasAnyDockedItems();
        }
        
        public override Vector3F InteractCursorColour() {
            return this.HasAnyDockedItems() ? base.InteractCursorColour() : Constants.CursorColor;
        }

        public void TrashContents(Entity entity, EntityUniverseFacade facade) {
            bool hadStuff = false;
            
            foreach(var site in this._dockSites) {
                if(site.DockedItem.Stack.Count > 0) {
                    hadStuff = true;
                }
                
                site.EmptyWithoutExploding(facade);
            }
          
            // With no dock sites, hadStuff stays false, so First is never called on an empty list.
            if(hadStuff) {
                this._dockSites.First().EffectQueue.Trigger(new EffectTrigger("dornenor.effect.TrashCanEmpty"));
            }
        }
    }
}
