/*
 * Parses one festival's settings from a Blob and applies them to the village. The constructor
 * reads everything up front: calendar periods, totem structure replacements, villager overrides,
 * shop treasures, required totems and hosts. Callers are expected to check CanBeHeld before
 * StartFestival. StartFestival dresses, moves or spawns hosts, applies override outfits, swaps
 * totem structures and then notifies players. EndFestival undoes those steps in the same order,
 * restoring the totem regions saved at start. Both look the village up through
 * ServerContext.VillageDirector at call time instead of keeping a reference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Plukit.Base;
using Dornenor.Behavior;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.Logic;
using Dornenor.Notifications;
using Dornenor.Player;
using Dornenor.WorldGen.Structures;

namespace Dornenor.Festivals
{
    public class FestivalDefinition
    {
        /// <summary>
        /// A day range within one season, copied from the config's start and end values after a
        /// cast to int; nothing here checks that StartDay is not after EndDay.
        /// </summary>
        public struct CalendarPeriod
        {
            public int StartDay;
            public int EndDay;
        };

        /// <summary>
        /// Config for one festival host. An empty string is the "not set" value for every optional
        /// string, and StartFestival and EndFestival test for it with IsNullOrEmpty.
        /// </summary>
        private class Host
        {
            public string Name { get; private set; }
            public string DefinitionCode { get; private set; }
            public string Outfit { get; private set; }
            /// <summary>
            /// When true, StartFestival skips this host entirely (no outfit, move or spawn), but
            /// EndFestival and IsHost still treat it as a host.
            /// </summary>
            public bool IndependentSpawn { get; private set; }
            public string MoveImmediatelyToTotem { get; private set; }
            public string TileToMoveTo { get; private set; }
            /// <summary>
            /// Holds a villager code, not a name: StartFestival looks it up with
            /// TryGetVillagerByCode and skips the host if a villager with that code exists.
            /// </summary>
            public string DontAppearIfNPCExists { get; private set; }
            public bool RefuseNightTeleport { get; private set; }

            public Host(Blob config)
            {
                Name = config.GetString("name");
                DefinitionCode = config.GetString("code");
                Outfit = config.GetString("outfit", "");
                IndependentSpawn = config.GetBool("independentSpawn", false);
                DontAppearIfNPCExists = config.GetString("dontAppearIfExists", "");
                MoveImmediatelyToTotem = config.GetString("moveImmediatelyToTotem", "");
                TileToMoveTo = config.GetString("tileToMoveTo", "");
                RefuseNightTeleport = config.GetBool("refuseNightTeleport", false);
            }
        }

        /// <summary>
        /// Item stacks are spawned from the "seasonalItems" list when the definition is built, so
        /// GameContext.ItemDatabase must be ready before festival definitions are constructed.
        /// </summary>
        private class FestivalShopTreasures
        {
            public string Totem { get; private set; }
            public string Treasure { get; private set; }
            public ItemStack[] Items { get; private set; }

            public FestivalShopTreasures(Blob config)
            {
                Totem = config.GetString("totem");
                Treasure = config.GetString("treasure");
                Items = config.FetchList("seasonalItems").Select(x => GameContext.ItemDatabase.SpawnItemStack(x.Blob(), null)).ToArray();
            }
        }

        /// <summary>
        /// Structure is resolved through ServerContext.StructureDatabase at construction.
        /// DisableTotemProtection is passed to SetAreaBreakable after stamping, and the totem's own
        /// configured value is put back when the festival ends.
        /// </summary>
        public struct TotemStructureReplacement {
            public string TotemCode;
            public Dornenor.WorldGen.Structures.StructureTemplate Structure;
            public bool DisableTotemProtection;
        };

        public string Code { get; private set; }
        /// <summary>
        /// Stays empty for quest festivals, because their calendar data is never parsed.
        /// </summary>
        public Dictionary<Dornenor.Logic.Season, CalendarPeriod[]> SeasonPeriods { get; private set; }
        public bool Quest { get; private set; }
        public bool Notify { get; private set; }
        public string Icon { get; private set; }
        public TotemStructureReplacement[] TotemStructureReplacements { get; private set; }
        public string WeatherOverride { get; private set; }
        public string FestivalTotem { get; private set; }

        /// <summary>
        /// Keyed by the override's villager name, which is matched against Villager.GetName() and
        /// TryGetVillagerByName.
        /// </summary>
        private readonly Dictionary<string, VillagerOverride> _villagerOverrides;
        /// <summary>
        /// Null when the config has no "generalVillagerOverride" entry; otherwise it is the
        /// fallback for villagers without a named override.
        /// </summary>
        private readonly VillagerOverride _generalOverride;
        private FestivalShopTreasures[] _festivalShopTreasures;
        /// <summary>
        /// Each entry pairs a totem code with its "tier" value, cast to int.
        /// </summary>
        private Pair<string, int>[] _requiredTotems;
        private readonly Host[] _hosts;

        public FestivalDefinition(Blob config)
        {
            Code = config.GetString("code");
            Quest = config.GetBool("quest", false);
            Icon = config.GetString("icon", "");

            var parsePeriods = new Dictionary<Dornenor.Logic.Season, Lyst<CalendarPeriod>>();
            // Quest festivals are started on request by FestivalManager rather than by date, so
            // their season data is not read.
            if (!Quest)
            {
                var subBlobs = config.KeyValueIteratable["season"];

                // "season" is either a single value, with one period taken from the top-level
                // "start" and "end", or a list of entries, each with its own season and "dates"
                // list. For example, two list entries that both name the same season with one date
                // pair each give that season two periods.
                if (subBlobs.Kind == BlobEntryKind.Value)
                {
                    var season = Dornenor.Logic.SeasonHelper.FromString(subBlobs.GetString());
                    var periods = new Lyst<CalendarPeriod>();
                    parsePeriods.Add(season, periods);
                    periods.Add(new CalendarPeriod {
                        StartDay = (int)config.GetLong("start"),
                        EndDay = (int)config.GetLong("end")
                    });
                }
                else {
                    foreach (var k in subBlobs.List()) {
                        var blob = k.Blob();
                        var season = Dornenor.Logic.SeasonHelper.FromString(blob.GetString("season"));
                        Lyst<CalendarPeriod> existing;
                        // Several entries may name the same season; their dates are merged into
                        // one list, and Dictionary.Add is never called twice for the same key.
                        if (!parsePeriods.TryGetValue(season, out existing))
                        {
                            existing = new Lyst<CalendarPeriod>();
                            parsePeriods.Add(season, existing);
                        }
                        foreach (var j in blob.GetList("dates"))
                        {
                            var subblob = j.Blob();
                            existing.Add(new CalendarPeriod
                            {
                                StartDay = (int)subblob.GetLong("start"),
                                EndDay = (int)subblob.GetLong("end")
                            });
                        }
                    }
                }
            }

            // Each season's growing list is turned into a fixed array for callers.
            SeasonPeriods = new Dictionary<Season, CalendarPeriod[]>();
            foreach (var entry in parsePeriods)
                SeasonPeriods.Add(entry.Key, entry.Value.ToArray());

            // Templates are looked up once here, so StartFestival stamps the stored template
            // without another lookup.
            TotemStructureReplacements = config.FetchList("totemReplacements").Select(
                x => {
                    var xb = x.Blob();
                    var totem = xb.GetString("totem");
                    var structure = ServerContext.StructureDatabase.GetTemplate(xb.GetString("structure"));
                    var disableTotemProtection = xb.GetBool("disableTotemProtection", false);
                    return new TotemStructureReplacement {
                        TotemCode = totem,
                        Structure = structure,
                        DisableTotemProtection = disableTotemProtection
                    };
                }).ToArray();

            _villagerOverrides = config.FetchList("villagerOverrides").Select(x => new VillagerOverride(x.Blob())).ToStringKeyedDictionary(k => k.Name);
            _generalOverride = config.Contains("generalVillagerOverride") ? new VillagerOverride(config.FetchBlob("generalVillagerOverride")) : null;
            _festivalShopTreasures = config.FetchList("shops").Select(x => new FestivalShopTreasures(x.Blob())).ToArray();
            _requiredTotems = config.FetchList("requiredTotems").Select(x => { var y = x.Blob(); return new Pair<string, int>(y.GetString("totem"), (int)y.GetLong("tier")); }).ToArray();
            _hosts = config.FetchList("hosts").Select(x => { var z = x.Blob(); return new Host(z); }).ToArray();
            WeatherOverride = config.GetString("weatherOverride", "");
            FestivalTotem = config.GetString("festivalTotem", "");
            // Notify defaults to true. When it is false, StartFestival and EndFestival still do
            // all their work and only skip the player notification.
            Notify = config.GetBool("notify", true);
        }

        /// <summary>
        /// Returns false at the first replacement totem that is missing or invalid, or whose area
        /// contains unbreakables. Only the unbreakables case tells players, by sending
        /// FestivalCantStart to every player that has player logic. A festival with no totem
        /// replacements can always be held.
        /// </summary>
        public bool CanBeHeld(EntityUniverseFacade facade)
        {
            foreach (var totemCheck in TotemStructureReplacements) {
                if (!ServerContext.VillageDirector.Village.HasValidTotemOfType(totemCheck.TotemCode)) {
                    Console.WriteLine("Missing required totem " + totemCheck.TotemCode + " for festival " + Code + ". Cannot start.");
                    return false;
                }

                var village = ServerContext.VillageDirector.Village;
                Totem totem;
                if (!village.TryGetValidTotemOfType(totemCheck.TotemCode, out totem))
                    return false;
                if (totem.ContainsUnbreakables) {
                    // Pooled list taken from the allocator; it is released before the return
                    // below.
                    var players = Allocator.EntityLystAllocator.Allocate();
                    facade.GetPlayers(players);
                    var notificationParams = NotificationParams.EmptyParams;
                    var notification = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.festival.FestivalCantStart", facade.Step, notificationParams, true);
                    foreach (var player in players) {
                        var logic = player.PlayerEntityLogic;
                        if (logic != null)
                            logic.ShowNotification(notification);
                    }
                    Allocator.EntityLystAllocator.Release(ref players);

                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Steps run in order: hosts, then named override outfits, then totem stamping, then the
        /// optional notification. Every return in this method yields true; FestivalManager still
        /// checks the result for quest festivals.
        /// </summary>
        public bool StartFestival(EntityUniverseFacade facade)
        {
            var village = ServerContext.VillageDirector.Village;
            Totem landingPad;
            // Without a valid airship landing, hosts missing from the village are not spawned, but
            // hosts already living there are still set up.
            bool trySpawnHosts = village.TryGetValidAirshipLanding(out landingPad);

            foreach (var h in _hosts) {
                if (h.IndependentSpawn) {
                    continue;
                }
                if (!h.DontAppearIfNPCExists.IsNullOrEmpty()) {
                    Villager exists;
                    if (village.TryGetVillagerByCode(h.DontAppearIfNPCExists, out exists)) {
                        continue;
                    }
                }

                Villager v;
                // A host that already lives in the village is re-dressed, optionally sent to a
                // totem, and flagged to refuse night teleport instead of being spawned.
                if (village.TryGetVillagerByName(h.Name, out v)) {
                    if (!h.Outfit.IsNullOrEmpty()) {
                        v.OverrideOutfit(GameContext.CharacterDesignDatabase.GetCharacterOutfit(h.Outfit));
                    }
                    if (!h.MoveImmediatelyToTotem.IsNullOrEmpty()) {
                        Totem moveTotem;
                        if (village.TryGetValidTotemOfType(h.MoveImmediatelyToTotem, out moveTotem)) {
                            // The duration argument is 20 seconds expressed in timesteps; at 20
                            // steps per second, for example, it would be 400. TileToMoveTo may be
                            // empty.
                            v.SetIntendedTotem(moveTotem, 20 * Constants.TimestepsPerSecond, h.TileToMoveTo);
                            v.StartScript(Dornenor.Behavior.Scripts.ForceMoveToTotemDestinationScript.Instance);
                        }
                        else
                            Logger.WriteLine("Could not move villager: " + v.NameCode + " to a totem " + h.MoveImmediatelyToTotem);
                    }
                    if (h.RefuseNightTeleport) {
                        v.SetRefuseNightTeleport();
                    }
                }
                else {
                    if (trySpawnHosts) {
                        // The spawn blob carries the host's definition code, and its outfit only
                        // when one is configured; the airship landing totem is the spawn point.
                        var blob = BlobAllocator.Blob(true);
                        Console.WriteLine("Attempting to spawn festive villager: " + h.DefinitionCode);
                        blob.SetString("code", h.DefinitionCode);
                        if (!h.Outfit.IsNullOrEmpty())
                            blob.SetString("outfit", h.Outfit);
                        village.TrySpawnVillagerWithoutSpawner(landingPad, blob);
                    }
                }
            }

            // Overrides without an outfit, or whose villager is not in the village, are skipped.
            // The rest replace the villager's Outfit and push it to its entity logic.
            foreach (var villagerOverride in _villagerOverrides) {
                if (villagerOverride.Value.Outfit.IsNullOrEmpty()) {
                    continue;
                }

                Villager v;
                if (!village.TryGetVillagerByName(villagerOverride.Value.Name, out v)) {
                    continue;
                }

                v.Outfit = GameContext.CharacterDesignDatabase.GetCharacterOutfit(villagerOverride.Value.Outfit);
                v.EntityLogic.SetOutfit(v.Outfit);
            }

            ExportTotemRegionAndStampStructures(facade);

            if(!Notify)
                return true;

            Lyst<Entity> players = Allocator.EntityLystAllocator.Allocate();
            facade.GetPlayers(players);
            var toastNotificationParams = NotificationParams.EmptyParams;
            Notification notification = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.festival.FestivalStarted", facade.Step, toastNotificationParams, true);
            foreach (Entity player in players)
            {
                PlayerEntityLogic logic = player.PlayerEntityLogic;
                if (logic != null)
                    logic.ShowNotification(notification);
            }
            Allocator.EntityLystAllocator.Release(ref players);

            return true;
        }

        /// <summary>
        /// For each replacement whose totem is valid: save and clear the totem region, stamp the
        /// festival structure at the totem's placement origin and orientation, rerun the totem's
        /// nightly update, then set breakability from the replacement. RestorePreviousStructures
        /// relies on the region saved here, so the save must come before the stamp.
        /// </summary>
        private void ExportTotemRegionAndStampStructures(EntityUniverseFacade facade) {
            var village = ServerContext.VillageDirector.Village;
            foreach (var totemReplace in TotemStructureReplacements) {
                Totem totem;
                if (!village.TryGetValidTotemOfType(totemReplace.TotemCode, out totem)) {
                    continue;
                }

                totem.SaveAndClearRegion(facade);

                StructureTemplate structure = totemReplace.Structure;
                Vector3I origin = totem.GetStructurePlacementOrigin();
                // ChunkFetchKind.Synchronous requests synchronous chunk fetching for this stamp.
                structure.StampOutSideWorldGen(origin, totem.GetOrientation(structure), facade, GameContext.RandomSource, ChunkFetchKind.Synchronous, EntityId.NullEntityId);

                totem.NightlyUpdate();
                totem.SetAreaBreakable(totemReplace.DisableTotemProtection);
            }
        }

        /// <summary>
        /// Reverses StartFestival for hosts, named overrides and totems, then sends FestivalEnded
        /// if Notify is set. Hosts are matched by name, including independent-spawn hosts.
        /// </summary>
        public void EndFestival(EntityUniverseFacade facade)
        {
            foreach (var h in _hosts) {
                var village = ServerContext.VillageDirector.Village;
                Villager v;
                if (village.TryGetVillagerByName(h.Name, out v)) {
                    // Hosts that may leave town and have no valid home totem are expired instead
                    // of restored. For example, a host whose personality can leave town and whose
                    // HomeTotem is null is expired, while one with a valid home totem gets its
                    // original outfit back.
                    if (v.Definition.Personality.CanLeaveTown && (v.HomeTotem == null || !v.HomeTotem.Valid())) {
                        v.Expired = true;
                    }
                    else {
                        if (!h.Outfit.IsNullOrEmpty()) {
                            v.RestoreOriginalOutfit();
                        }
                        if (h.RefuseNightTeleport) {
                            v.ClearRefuseNightTeleport();
                        }
                    }
                }
            }

            foreach (var villagerOverride in _villagerOverrides) {
                if (villagerOverride.Value.Outfit.IsNullOrEmpty()) {
                    continue;
                }

                Villager v;
                if (!ServerContext.VillageDirector.Village.TryGetVillagerByName(villagerOverride.Value.Name, out v)) {
                    continue;
                }

                // Named-override villagers go back to their definition's InitialOutfit, not to
                // whatever they wore before the festival started.
                v.Outfit = GameContext.CharacterDesignDatabase.GetCharacterOutfit(v.Definition.InitialOutfit);
                v.EntityLogic.SetOutfit(v.Outfit);
            }

            RestorePreviousStructures(facade);

            if (!Notify)
                return;

            Lyst<Entity> players = Allocator.EntityLystAllocator.Allocate();
            facade.GetPlayers(players);
            var toastNotificationParams = NotificationParams.EmptyParams;
            Notification notification = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.festival.FestivalEnded", facade.Step, toastNotificationParams, true);
            foreach (Entity player in players)
            {
                PlayerEntityLogic logic = player.PlayerEntityLogic;
                if (logic != null)
                    logic.ShowNotification(notification);
            }
            Allocator.EntityLystAllocator.Release(ref players);
        }

        private void RestorePreviousStructures(EntityUniverseFacade facade) {
            var village = ServerContext.VillageDirector.Village;
            foreach (var totemReplace in TotemStructureReplacements) {
                Totem totem;
                // A totem that is no longer valid is skipped, so its saved region is not restored
                // by this loop.
                if (!village.TryGetValidTotemOfType(totemReplace.TotemCode, out totem)) {
                    continue;
                }

                totem.ClearAndRestoreSavedRegion(facade);

                totem.NightlyUpdate();
                // Breakability comes from the totem's own configuration, replacing the festival's
                // DisableTotemProtection value.
                totem.SetAreaBreakable(totem.Configuration.TotemBreakable);
            }
        }

        /// <summary>
        /// A named override for this villager always wins. Otherwise the general override applies
        /// only if the villager's personality allows CanOverrideBehaviour. When the method returns
        /// false, vo holds the value left by the failed dictionary lookup.
        /// </summary>
        public bool TryGetVillagerOverrideForVillager(Villager villager, out VillagerOverride vo)
        {
            if (_villagerOverrides.TryGetValue(villager.GetName(), out vo))
                return true;

            if (!villager.Definition.Personality.CanOverrideBehaviour)
                return false;

            if (_generalOverride != null) {
                vo = _generalOverride;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Compares the villager's name with every host entry, including independent-spawn hosts.
        /// </summary>
        public bool IsHost(Villager v) {
            var name = v.GetName();
            foreach (var entry in _hosts) {
                if (entry.Name == name)
                    return true;
            }

            return false;
        }
    }
}
