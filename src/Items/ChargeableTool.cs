/*
 * Base class for tools whose effect grows with a charge level. During preview, the charge comes
 * from the entity's "charge" action cookie, clamped to the range -1 to MaxCharge; a negative value
 * means no preview is drawn. The target tile comes from the "hitLocation" and "hitAdjacent"
 * cookies when both are set, and otherwise from the tile the avatar is looking at. Subclasses
 * decide which tiles are affected in GenerateEffectRegion and apply the effect in Hit. MaxCharge
 * and Strength are read from the item's ChargeableToolComponent, with constant defaults when it is
 * absent.
 */
using System;
using JetBrains.Annotations;
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.Logic;
using Dornenor.Player;
using Dornenor.Tiles;

namespace Dornenor.Items
{
    public abstract class ChargeableTool : Item, ISwingableItem
    {

        protected ChargeableTool(string kind) : base(kind)
        {
        }

        public override void Update(Entity entity, Timestep step, EntityUniverseFacade entityUniverseFacade)
        {
        }

        protected override void AssignFrom(Item item)
        {
            // Only the configuration is copied, so the two items must already share a Kind; a
            // mismatch throws instead of turning one tool type into another.
            if (item.Kind != this.Kind) throw new Exception("Attempting to match chargeable tools " + item.Kind + ", " + this.Kind + " in assignfrom");
            this.Configuration = item.Configuration;
        }

        public override bool Same(Item item)
        {
            // Two tools count as the same when their item codes match, even if they are different
            // instances.
            return item.GetItemCode() == this.GetItemCode();
        }

        public abstract void GenerateEffectRegion(Entity entity, Vector3I cursor, Vector3I adjacent, Vector3D hitPoint, Vector3D position, EntityUniverseFacade universe, int charge, Vector3IMap<Tile> previews);

        protected bool PlacementTilePreview(AvatarController avatar, Entity entity, Universe universe, int charge, Vector3IMap<Tile> previews)
        {
            Vector3I hitLocation;
            Vector3I hitAdjacent = Vector3I.Zero;
            // Both cookies must be present; if "hitLocation" is missing, the && skips the second
            // read, so hitAdjacent stays Zero, but the cookies are not used in that case anyway.
            var useCookies = entity.Logic.ActionFacade.GetActionCookieVec3I("hitLocation", out hitLocation) &&
                             entity.Logic.ActionFacade.GetActionCookieVec3I("hitAdjacent", out hitAdjacent);
            if (useCookies)
            {
                // With cookie targeting, the hit point is the centre of the stored tile rather
                // than the exact ray hit.
                GenerateEffectRegion(entity, hitLocation, hitAdjacent, hitLocation.ToTileCenterVector3D(),
                    avatar.Physics.Position, universe, charge, previews);
            }
            else
            {
                Vector3I cursor;
                Vector3I adjacency;
                if (avatar.LookingAtTile(out cursor, out adjacency))
                {
                    GenerateEffectRegion(entity, cursor, adjacency, avatar.TileCursorHitPoint(), avatar.Physics.Position,
                        universe, charge, previews);
                }
            }
            // Returns true even when the avatar looked at no tile and no region was generated.
            return true;
        }


        public override bool PlacementTilePreview(AvatarController avatar, Entity entity, Universe universe, Vector3IMap<Tile> previews)
        {
            // Example: with no cookie, the default -1 gives false and no preview; a cookie of 7
            // with MaxCharge 5 is clamped to 5.
            var charge = (int) entity.Logic.ActionFacade.GetActionCookie("charge", -1).Clamp(-1, MaxCharge());
            return charge >= 0 && PlacementTilePreview(avatar, entity, universe, charge, previews);
        }

        public virtual int MaxCharge()
        {
            var charge = this.Configuration.Components.GetOrDefault<ItemComponents.ChargeableToolComponent>();
            if (charge == null)
                return Constants.DefaultMaxToolCharge;
            return charge.MaxCharge;
        }

        public virtual int Strength()
        {
            var strength = this.Configuration.Components.GetOrDefault<ItemComponents.ChargeableToolComponent>();
            if (strength == null)
                return Constants.DefaultToolStrength;
            return strength.Strength;
        }

        public abstract void Hit(Entity entity, EntityUniverseFacade facade, int charge);
    }
}
