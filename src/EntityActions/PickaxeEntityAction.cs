/*
 * Swings a pickaxe on top of the chargeable-tool base. ChargeUpdate waits for the main button to
 * be released, computes the charge, and asks the held PickaxeTool which tiles the swing would
 * affect. If any tiles are affected, it stores the hit location, hits, and plays a swing animation
 * for the charge level into Hit; otherwise it plays the end animation and may show a wrong-tool
 * notification. Hit moves into a recovery animation, and Recovery raises the stored speed
 * multiplier halfway toward 1 before playing the end animation. Holding anything other than a
 * pickaxe cancels the action.
 */
using Plukit.Base;
using Dornenor.Collections;
using Dornenor.Items;
using Dornenor.Items.Harvesting.Pickaxe;
using Dornenor.Logic;
using Dornenor.Player;
using Dornenor.Tiles;

namespace Dornenor.EntityActions
{
    internal sealed class PickaxeEntityAction : ChargeableToolEntityActionBase
    {
        public PickaxeEntityAction()
        {
            this.RegisterState("Recovery", this.Recovery, false, this.EndUpdate, false);
        }

        public static string KindCode()
        {
            return "dornenor.entityAction.PickaxeSwing";
        }

        public override ChargeableTool FetchTool(Entity entity)
        {
            // The as-cast yields null for any held item that is not a PickaxeTool.
            var tool = entity.Inventory.ActiveItem().Item as PickaxeTool;
            if (tool == null) {
                Logger.WriteLine("Not holding an Pickaxe during a Pickaxe action");
                return null;
            }
            return tool;
        }

        protected override string FetchToolBaseName()
        {
            return "Pickaxe";
        }

        protected override string FetchToolSoundName()
        {
            return "item.Tool";
        }

        public override void ChargeUpdate(Entity entity, EntityUniverseFacade facade)
        {
            // The base charge handling runs first on every update, before the release check.
            base.ChargeUpdate(entity, facade);

            // UpClick marks the release of the main button, which is when the swing is resolved.
            if (entity.Controller.ControlState(ControlAxis.Main).UpClick) {
                var player = entity.PlayerEntityLogic;
                var pickaxe = entity.Inventory.ActiveItem().Item as PickaxeTool;
                if (pickaxe == null || player == null) {
                    Logger.WriteLine("Not holding a Pickaxe during a Pickaxe action or no player entity");
                    this.Cancel(entity);
                    return;
                }
                Vector3I endPosition;
                Vector3I endAdjacent;
                if (player.LookingAtTile(out endPosition, out endAdjacent)) {
                    // The charge is adjusted against this pickaxe's maximum charge, using the main
                    // control's state.
                    var charge = this.AdjustCharge(entity, entity.Controller.ControlState(ControlAxis.Main), pickaxe.MaxCharge());
                    // A new map is filled by GenerateEffectRegion; only its count is used here, to
                    // decide whether the swing hits anything.
                    var affectedTiles = new Vector3IMap<Tile>();
                    pickaxe.GenerateEffectRegion(entity, endPosition, endAdjacent, player.TileCursorHitPoint(), entity.Physics.Position, facade, charge, affectedTiles);
                    if (affectedTiles.Count > 0) {
                        // The hit location and its adjacent position are stored as action cookies
                        // before Hit is called.
                        entity.Logic.ActionFacade.SetActionCookieVec3I("hitLocation", endPosition);
                        entity.Logic.ActionFacade.SetActionCookieVec3I("hitAdjacent", endAdjacent);
                        pickaxe.Hit(entity, facade, charge);
                        // The charge is clamped into 1..3 to build the animation name, so a charge
                        // of 0 plays "charge1Swing" and a charge of 5 plays "charge3Swing".
                        this.RunAnimation(entity, "dornenor.emote.Pickaxe.charge" + Extensions.Clamp(charge, 1, 3) + "Swing", "Hit");
                    } else {
                        this.RunAnimation(entity, "dornenor.emote.Pickaxe.end", "End");
                        // When no tiles are affected, the notification only appears if the player
                        // has wrong-tool notifications turned on.
                        if (player.ShowWrongToolNotifs) {
                            player.ShowFailNotification(facade, endPosition, "dornenor.item.tool.Pickaxe");
                        }
                    }
                } else {
                    this.RunAnimation(entity, "dornenor.emote.Pickaxe.end", "End");
                }
            } else if (!entity.Controller.ControlState(ControlAxis.Main).Down) {
                this.RunAnimation(entity, "dornenor.emote.Pickaxe.end", "End");
            }
        }

        public override void Hit(Entity entity, EntityUniverseFacade facade)
        {
            // The tool is fetched again because the held item may have changed since the swing
            // started.
            var tool = this.FetchTool(entity);
            if (tool == null)
            {
                this.Cancel(entity);
                return;
            }

            this.RunAnimation(entity, "dornenor.emote." + this.FetchToolBaseName() + ".recovery", "Recovery");
        }

        public void Recovery(Entity entity, EntityUniverseFacade facade)
        {
            var speedMult = ChargeableToolEntityActionBase.GetSpeedMult(entity);
            // A negative multiplier is left as it is.
            if (speedMult >= 0)
            {
                // This moves the multiplier halfway toward 1: 0.5 becomes 0.75, 0.75 becomes
                // 0.875, 1 stays 1, and 2 falls to 1.5.
                ChargeableToolEntityActionBase.SetSpeedMult(entity, speedMult + (1 - speedMult) / 2);
            }
            this.RunAnimation(entity, "dornenor.emote." + this.FetchToolBaseName() + ".end", "End");
        }

        public override string Kind()
        {
            return KindCode();
        }
    }
}
