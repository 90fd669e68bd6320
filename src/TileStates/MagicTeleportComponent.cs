/*
 * Holds teleporter settings read from a component config blob and performs teleports into offmap
 * structure templates and back out. TryMagicTeleport and TryReturn each have an overload that
 * unpacks a component and, on success, requests that component's offmap resets. The overloads with
 * explicit arguments check the required village global, move the entity, trigger the teleport
 * effect and write the configured global flags. Players are moved with UndockAndTeleport and get
 * their loading screen, teleport conditions, bounds and off-map state updated, while other
 * entities are moved by physics. The outbound trip can save the departure point in action cookies
 * or on villager logic, and the return trip reads it back.
 */
using System;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Effects;
using Dornenor.EntityActions;
using Dornenor.Logic;
using Dornenor.Notifications;
using Dornenor.Player;
using Dornenor.WorldGen;
using Dornenor.WorldGen.Structures;

namespace Dornenor.TileStates {
    public sealed class MagicTeleportComponent {

        public const string DefaultTeleportEffect = "dornenor.effect.generic.Teleport";

        public string OffmapTemplate { get; private set; }
        public bool ForceReturn { get; private set; }
        public bool ReturnsFromQuest { get; private set; }
        public string UseEntityAction { get; private set; }
        public string RequiredGlobal { get; private set; }
        public string[] SetsGlobals { get; private set; }
        public bool[] SetsGlobalValues { get; private set; }
        public string[] ResetRequests { get; private set; }
        public StructureTemplate.Marker Marker { get; private set; }
        public bool AllowOffmapUsage { get; private set; }
        public string TeleportEffect { get; private set; }

        public MagicTeleportComponent(Blob config) {
            OffmapTemplate = config.GetString("offmapTemplate");
            ForceReturn = config.GetBool("forceReturn", false);
            ReturnsFromQuest = config.GetBool("returnsFromQuest", false);
            UseEntityAction = config.GetString("useEntityAction", UseItemEntityAction.KindCode());
            RequiredGlobal = config.GetString("requiredGlobal", "");

            BlobEntry entry;
            // A single string value becomes a one-element array, and anything else is read as a
            // string list. When the key is absent, SetsGlobals stays null and no globals are ever
            // written.
            if (config.KeyValueIteratable.TryGetValue("setsGlobal", out entry)) {
                if (entry.Kind == BlobEntryKind.Atom) {
                    SetsGlobals = new[] { entry.GetString() };
                } else {
                    SetsGlobals = config.GetStringList("setsGlobal");
                }
            }

            // Values are read only when there are names to set. A lone bool gives a one-element
            // array; otherwise each list item is read as a bool in order, so value i pairs with
            // name i.
            if (SetsGlobals != null && SetsGlobals.Length > 0) {
                entry = config.KeyValueIteratable["setsGlobalValue"];
                if (entry.Kind == BlobEntryKind.Bool) {
                    SetsGlobalValues = new[] { entry.GetBool() };
                } else {
                    var items = entry.List();
                    SetsGlobalValues = new bool[items.Count];
                    for (var i = 0; i < SetsGlobalValues.Length; i++) {
                        SetsGlobalValues[i] = items[i].GetBool();
                    }
                }
            }

            // Both teleport paths walk setGlobal and index setGlobalValue with the same i. For
            // example, two names with one value are rejected here at construction.
            if (SetsGlobals != null && SetsGlobalValues != null && SetsGlobals.Length != SetsGlobalValues.Length) {
                throw new Exception("setsGlobal and setsGlobalValue must have the same number of values.");
            }

            if (config.Contains("resetRequests")) {
                ResetRequests = config.GetStringList("resetRequests");
            }
            // The marker name is parsed case-insensitively, so "defaultspawnoverride" also
            // matches. An unknown name makes Enum.Parse throw, and construction fails.
            Marker = (StructureTemplate.Marker)Enum.Parse(typeof(StructureTemplate.Marker), config.GetString("marker", "DefaultSpawnOverride"), true);
            AllowOffmapUsage = config.GetBool("allowOffmapUsage", true);
            TeleportEffect = config.GetString("teleportEffect", DefaultTeleportEffect);
        }

        public bool PassesPreRequirements() {
            return PassesPreRequirements(RequiredGlobal);
        }

        /// <summary>
        /// A null or empty name means there is no requirement. Otherwise the village global must
        /// exist and be true; a missing global counts as false.
        /// </summary>
        public static bool PassesPreRequirements(String requiredGlobal) {
            if (!string.IsNullOrEmpty(requiredGlobal)) {
                if (!ServerContext.VillageDirector.Village.Globals.TryGetValue(requiredGlobal, out var value) || !value) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// ReturnsFromQuest is passed as setReturnLocation, so the same flag that makes TryReturn
        /// read a saved point makes this trip save one. Component resets are added only after
        /// success, on top of the template's own OffmapsToReset.
        /// </summary>
        public static bool TryMagicTeleport(WorldGenInfo info, Entity playerEntity, MagicTeleportComponent component) {
            var teleported = TryMagicTeleport(info, playerEntity, component.OffmapTemplate, component.ReturnsFromQuest, component.RequiredGlobal, component.SetsGlobals, component.SetsGlobalValues, component.AllowOffmapUsage, component.Marker, component.TeleportEffect);
            if (teleported && component.ResetRequests != null) {
                foreach (var resetRequestOffmapCode in component.ResetRequests) {
                    if (!string.IsNullOrEmpty(resetRequestOffmapCode)) {
                        ServerContext.VillageDirector.Village.RequestOffmapReset(resetRequestOffmapCode);
                    }
                }
            }
            return teleported;
        }

        public static bool TryMagicTeleport(WorldGenInfo info, Entity playerEntity, String offmapTemplate, bool setReturnLocation, string requiredGlobal, string[] setGlobal, bool[] setGlobalValue, bool allowOffmapUsage, StructureTemplate.Marker marker = StructureTemplate.Marker.DefaultSpawnOverride, String teleportEffect = DefaultTeleportEffect) {
            // Only players are shown a notification when the global check fails; other entities
            // just get false.
            if (!PassesPreRequirements(requiredGlobal)) {
                var playerLogic = playerEntity.PlayerEntityLogic;
                if (playerLogic == null) {
                    return false;
                }
                var notification = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.CantUseTeleporter", playerEntity.Step, NotificationParams.CreateFromString(playerLogic.DisplayName()), false);
                playerLogic.ShowNotification(notification);
                return false;
            }

            // An unknown template code aborts before anything moves.
            if (!ServerContext.StructureDatabase.TryGetOffmapTemplate(offmapTemplate, out var template)) {
                return false;
            }

            var locationFrom = playerEntity.Physics.Position;
            // The destination is the template's marker location, raised on Y by
            // DefaultSpawnOffset.
            var locationTo = (template.GetLocation(info, marker).ToVector3D() + new Vector3D(0, Constants.DefaultSpawnOffset, 0));

            // The bounded-area check and the undock teleport both run before any cookie or player
            // state is written, so a refused move leaves the player unchanged.
            if (playerEntity.PlayerEntityLogic != null) {
                if (!allowOffmapUsage && playerEntity.PlayerEntityLogic.PlayerHasBoundedArea()) {
                    return false;
                }

                if (!playerEntity.PlayerEntityLogic.UndockAndTeleport(locationTo)) {
                    return false;
                }

                // Departure coordinates are stored one axis per action cookie. TryReturn reads
                // them back, falling back to backupReturnPosition for any missing axis.
                if (setReturnLocation) {
                    playerEntity.Logic.ActionFacade.SetActionCookie("lastMagicX", locationFrom.X);
                    playerEntity.Logic.ActionFacade.SetActionCookie("lastMagicY", locationFrom.Y);
                    playerEntity.Logic.ActionFacade.SetActionCookie("lastMagicZ", locationFrom.Z);
                }
                playerEntity.PlayerEntityLogic.RequestLoadingScreen();
                playerEntity.PlayerEntityLogic.SetTeleportConditions(template.IsQuestLocation, template.StopFromGettingExhausted);
                playerEntity.PlayerEntityLogic.IsOffMap = true;

                // A template with bounds confines the player to the computed box, tagged with the
                // template code; otherwise earlier bounds are cleared.
                if (template.Bounds.HasValue) {
                    template.Bounds.Value.GetBounds(template, info, out var boundsFrom, out var boundsTo);
                    playerEntity.PlayerEntityLogic.SetTeleportBounds(boundsFrom, boundsTo, template.Code);
                } else {
                    playerEntity.PlayerEntityLogic.ResetTeleportBounds();
                }
            } else {
                // Non-player entities only get a physics teleport. Villagers can also record their
                // departure point for a later return.
                if (!playerEntity.Physics.Teleport(locationTo)) {
                    return false;
                }

                if (setReturnLocation && playerEntity.VillagerEntityLogic != null) {
                    playerEntity.VillagerEntityLogic.SetTeleportReturnPosition(locationFrom);
                }
            }

            TriggerEffect(playerEntity, teleportEffect);

            // Globals are written only after the entity has moved. The loop length comes from
            // setGlobal, so component-built arrays rely on the constructor's equal-length check.
            if (setGlobal != null && setGlobalValue != null) {
                for (var i = 0; i < setGlobal.Length; i++) {
                    ServerContext.VillageDirector.Village.SetGlobalBool(setGlobal[i], setGlobalValue[i]);
                }
            }

            foreach (var offMapCode in template.OffmapsToReset) {
                if (!string.IsNullOrEmpty(offMapCode)) {
                    ServerContext.VillageDirector.Village.RequestOffmapReset(offMapCode);
                }
            }

            return true;
        }

        /// <summary>
        /// This follows the same wrapper pattern as TryMagicTeleport: component reset requests
        /// follow only a successful return.
        /// </summary>
        public static bool TryReturn(Entity playerEntity, Vector3D backupReturnPosition, MagicTeleportComponent component) {
            var teleported = TryReturn(playerEntity, backupReturnPosition, component.ReturnsFromQuest, component.RequiredGlobal, component.SetsGlobals, component.SetsGlobalValues, component.TeleportEffect);
            if (teleported && component.ResetRequests != null) {
                foreach (var resetRequestOffmapCode in component.ResetRequests) {
                    if (!string.IsNullOrEmpty(resetRequestOffmapCode)) {
                        ServerContext.VillageDirector.Village.RequestOffmapReset(resetRequestOffmapCode);
                    }
                }
            }
            return teleported;
        }

        /// <summary>
        /// The return target is resolved before anything moves. Players read the three cookies
        /// saved on the way out, with backupReturnPosition as the per-axis fallback; villagers ask
        /// their logic with the same fallback. When returnsFromQuest is false the position stays
        /// zero, and the last overload moves nothing.
        /// </summary>
        public static bool TryReturn(Entity playerEntity, Vector3D backupReturnPosition, bool returnsFromQuest, String requiredGlobal = null, String[] setGlobal = null, bool[] setGlobalValue = null, String teleportEffect = DefaultTeleportEffect) {
            var returnPosition = Vector3D.Zero;
            if (returnsFromQuest) {
                if (playerEntity.PlayerEntityLogic != null) {
                    returnPosition = new Vector3D(
                        playerEntity.Logic.ActionFacade.GetActionCookie("lastMagicX", backupReturnPosition.X),
                        playerEntity.Logic.ActionFacade.GetActionCookie("lastMagicY", backupReturnPosition.Y),
                        playerEntity.Logic.ActionFacade.GetActionCookie("lastMagicZ", backupReturnPosition.Z));
                } else if (playerEntity.VillagerEntityLogic != null) {
                    returnPosition = playerEntity.VillagerEntityLogic.GetTeleportReturnPosition(backupReturnPosition);
                }
            }

            // Try return
            return TryReturn(playerEntity, returnsFromQuest, requiredGlobal, setGlobal, setGlobalValue, returnPosition, teleportEffect);
        }

        /// <summary>
        /// With returnsFromQuest false, nothing is moved and no effect plays. The required global
        /// is still checked and the globals are still set, so the call can succeed as a pure flag
        /// update.
        /// </summary>
        public static bool TryReturn(Entity entity, bool returnsFromQuest, string requiredGlobal, string[] setGlobal, bool[] setGlobalValue, Vector3D positon, String teleportEffect = DefaultTeleportEffect) {
            if (!PassesPreRequirements(requiredGlobal)) {
                return false;
            }

            // For players, this reverses what TryMagicTeleport set: a loading screen is requested,
            // bounds are reset, quest conditions are cleared and the player is marked back on the
            // map.
            if (returnsFromQuest) {
                if (entity.PlayerEntityLogic != null) {
                    if (!entity.PlayerEntityLogic.UndockAndTeleport(positon)) {
                        return false;
                    }
                    entity.PlayerEntityLogic.RequestLoadingScreen();
                    entity.PlayerEntityLogic.ResetTeleportBounds();
                    entity.PlayerEntityLogic.SetTeleportConditions(false, false);
                    entity.PlayerEntityLogic.IsOffMap = false;
                } else if (!entity.Physics.Teleport(positon)) {
                    return false;
                }
                TriggerEffect(entity, teleportEffect);
            }

            if (setGlobal != null && setGlobalValue != null) {
                for (var i = 0; i < setGlobal.Length; i++) {
                    ServerContext.VillageDirector.Village.SetGlobalBool(setGlobal[i], setGlobalValue[i]);
                }
            }

            return true;
        }

        /// <summary>
        /// Entities without an Effects object get no effect. Otherwise the effect is triggered
        /// twice, once with a blob carrying the feet position and once with no parameters.
        /// </summary>
        private static void TriggerEffect(Entity entity, String effect) {
            if (entity.Effects == null) return;
            var blob = BlobAllocator.Blob(true);
            blob.FetchBlob("position").SetVector3D(entity.FeetLocation());
            entity.Effects.Trigger(new EffectTrigger(effect, blob));
            entity.Effects.Trigger(new EffectTrigger(effect));
        }

    }
}
