/*
 * Drives a server-side village: it owns the Village, feeds it queued interaction events, runs a
 * nightly routine when the day-night cycle crosses the transition phase, and pushes item unlocks
 * to players. Initialize must run before BindDirectorFacade, which reads Village.ForestedRegions.
 * Both must run before Update, which needs the village, the quest builder list and the night gate.
 * The step from the latest Update is kept so that entities spawned while events are handled get
 * the current time. At night the director tops up villager quests, saves the quest record and runs
 * the village's night hooks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Plukit.Base;
using Dornenor.Activities;
using Dornenor.Behavior.Entities;
using Dornenor.Behavior.Unlocks;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.Data;
using Dornenor.Logic;
using Dornenor.Notifications;
using Dornenor.Server;
using Dornenor.Sky;
using Dornenor.Tiles;
using Dornenor.WorldGen;

namespace Dornenor.Behavior
{
    public class VillageDirector
    {
        public Village Village;
        public IDirectorUniverseFacade UniverseFacade;

        private Timestep _step;
        private PhaseGate _nightTransitionGate;

        private List<IQuestDefinitionBuilder> _questDefBuilderList;

        public bool HasDirectorFacade()
        {
            return UniverseFacade != null;
        }

        /// <summary>
        /// Predicate for the sparse world-gen query: a cell is accepted when its biome is Forest
        /// and its Height is above 4, so 5 passes and 4 does not.
        /// </summary>
        private static bool FindForestedRegions(WorldGenConfiguration config, WorldGenConfiguration.MapData mapData, Vector3I location)
        {
            return mapData.Biome == WorldGenConfiguration.BiomeType.Forest && mapData.Height > 4;
        }


        public void BindDirectorFacade(IDirectorUniverseFacade facade)
        {
            this.UniverseFacade = facade;
            var dayNightCycle = this.UniverseFacade.DayNightCycle();
            // The gate is built from the current cycle so that Update can detect the next crossing
            // of TransitionPhase.
            this._nightTransitionGate = new PhaseGate(dayNightCycle, Constants.TransitionPhase);
            // Passes the forest predicate and Village.ForestedRegions to the facade's sparse
            // world-gen query.
            this.UniverseFacade.SparseQueryWorldGenMapData(FindForestedRegions, this.Village.ForestedRegions, Vector3I.Up);
        }

        public void Update(Timestep step, List<ClientServerConnection> players)
        {
            // Stored before events are handled, because handlers that spawn NPCs allocate entities
            // with _step.
            _step = step;
            HandlePendingEvents();
            this.Village.Update(step);
            var dayNightCycle = this.UniverseFacade.DayNightCycle();
            // When the gate reports the transition, the night routine runs before any player is
            // touched.
            if (this._nightTransitionGate.CheckAndUpdate(dayNightCycle))
            {
                this.NightTransitionUpdate(step);
                
                foreach(var player in players)
                {
                    // Only fully connected players with a live entity and player logic are
                    // released from conversations, have dialogue options closed and receive
                    // reputation mail.
                    if(player.IsFullyConnected())
                    {
                        Entity pEntity;
                        if (!UniverseFacade.TryGetEntity(player.ConnectionEntityId, out pEntity))
                        {
                            continue;
                        }
                        var pe = pEntity.PlayerEntityLogic;
                        if (pe == null) continue;
                        pe.SetLockedInConversation(null, null, EntityId.NullEntityId, Timestep.Null);
                        pe.StopShowingDialogueOptions();

                        this.Village.SendAllReputationMailToPlayer(pe);
                    }
                }
            }
            // When the unlock database has pending changes, StoreUnlocks returns the new item and
            // notification pairs, and they are broadcast at once, by day or by night.
            if (this.Village.UnlockDatabase.NeedsStoring)
            {
                List<Pair<Dornenor.Items.Item, ShippingUnlockNotificationShow>> newItems = Village.StoreUnlocks();
                SendUnlocksToAllPlayers(players, newItems);
            }
        }

        public void UpdatePathing(Timestep step)
        {
            this.Village.UpdatePathing(step);
        }

        public void NightTransitionUpdate(Timestep step)
        {
            _questDefBuilderList.Shuffle(GameContext.RandomSource);
            // Quests are expired before they are counted, so quests that lapse tonight free their
            // slots for new ones.
            this.Village.CheckAndExpireVillagerQuests();
            this.Village.CheckTotemResidences(step);

            var questCount = this.Village.ActiveQuestCount();

            // add new quests if there's space
            var newQuests = questCount + Constants.NewQuestsPerDay <= Constants.MaxConcurrentVillagerQuests
                ? Constants.NewQuestsPerDay
                : 0;
            if(newQuests > 0)
            {
                // The village chooses and marks the givers before any quest is generated.
                var questGivers = this.Village.PickAndMarkRandomQuestGivers(newQuests);

                foreach(var questGiver in questGivers)
                {
                    // Each giver gets a builder picked at random from the shuffled list, so one
                    // builder can serve several givers on the same night.
                    var questBuilder = this._questDefBuilderList[GameContext.RandomSource.Next(this._questDefBuilderList.Count)];

                    QuestDefinition questDefinition = questBuilder.Generate(this.Village.AllocateQuestID(), this.UniverseFacade, questGiver);
                    // When a builder returns null, that giver gets no quest tonight.
                    if(questDefinition == null)
                    {
                        continue;
                    }

                    // The quest is attached to the giver before Setup runs against the universe
                    // facade.
                    questGiver.SetActiveQuest(questDefinition);
                    questDefinition.Setup(UniverseFacade);
                    Console.WriteLine("Giving quest of type " + questDefinition.KindCode + " to " + questGiver.NameCode);

                }
            }
            // Saved every night, including nights when no new quest is given.
            this.Village.SaveActiveQuestRecord();

            this.Village.TotemNightTransitionUpdate(step);
            this.Village.HandleDeferredCommands();
            this.Village.RandomVisitNightUpdate(UniverseFacade);
            this.Village.CheckForStaticVillagersAndRespawnThemIfMissing();
        }

        private void HandlePendingEvents()
        {
            // Drains the queue of the global ServerContext facade, not the bound UniverseFacade,
            // and dispatches each event to the matching village handler.
            var events = ServerContext.DirectorFacade.PendingEvents;
            while (events.Count > 0)
            {
                var e = events.Dequeue();
                switch (e.Kind)
                {
                    case DirectorFacade.DirectorFacadeEventKind.TotemInteract:
                        this.Village.TotemInteract(e, this.UniverseFacade);
                        break;
                    case DirectorFacade.DirectorFacadeEventKind.VillagerInteract:
                        this.Village.VillagerInteract(e, this.UniverseFacade);
                        break;
                    case DirectorFacade.DirectorFacadeEventKind.SpawnNpc:
                        this.Village.SpawnNpcRequested(e, this.UniverseFacade);
                        break;
                    default:
                        // An unrecognised kind throws and stops the drain, so later events stay
                        // queued.
                        throw new ArgumentOutOfRangeException();
                }
                // The event's data blob is freed once its handler returns, so handlers must not
                // keep a reference to it.
                if (e.Data != null)
                    Blob.Deallocate(ref e.Data);
            }
        }

        public void Initialize()
        {
            // Copies the registered builders into a list so that NightTransitionUpdate can shuffle
            // and index it.
            this._questDefBuilderList = ServerContext.QuestDefBuilders.Values.ToList();

            this.Village = new Village(this);
            this.Village.Initialize();
        }

        public void Deintialize()
        {
            // Both fields are null-checked and then cleared, so a second call does nothing.
            if (this.Village != null)
            {
                this.Village.Dispose();
                this.Village = null;
            }
            if (this._questDefBuilderList != null)
            {
                this._questDefBuilderList.Clear();
                this._questDefBuilderList = null;
            }
        }

        public EntityId SpawnNpcEntity(Entity parent, Villager villager, Vector3D position, Heading heading)
        {
            // Uses the step cached by the latest Update.
            var id = this.UniverseFacade.AllocateNewEntityId(parent, "villager", this._step);
            var entity = new Entity(id, master: false, kind: "villager", server: true);
            var blob = BlobAllocator.Blob(true);
            blob.SetString("kind", "npc");
            // Adds a random offset scaled by 0.1 to the position and sets a random velocity scaled
            // by 0.01.
            blob.FetchBlob("position").SetVector3D(position + GameContext.RandomSource.NextVector3D() * 0.1);
            blob.FetchBlob("velocity").SetVector3D(Vector3D.Zero + GameContext.RandomSource.NextVector3D() * 0.01);
            blob.SetLong("version", 1);
            heading.ToBlob(blob.FetchBlob("heading"));

            // The villager adds its own fields to the construct blob after the common ones.
            villager.BuildEntityConstruct(blob);

            entity.Construct(blob, null);
            // The blob is freed right after Construct, before the entity is added to the universe.
            Blob.Deallocate(ref blob);
            this.UniverseFacade.AddEntity(entity, this._step);
            return entity.Id;
        }

        /// <summary>
        /// Returns true only when the entity exists and its logic is a VillagerEntityLogic; in
        /// every other case villager is null.
        /// </summary>
        public bool GetVillagerNpcLogic(EntityId entityId, out VillagerEntityLogic villager)
        {
            villager = null;
            Entity ent;
            this.UniverseFacade.TryGetEntity(entityId, out ent);
            if (ent != null)
                villager = ent.Logic as VillagerEntityLogic;

            return villager != null;
        }

        public Villager GetVillagerForEntity(EntityId id)
        {
            return this.Village.GetVillagerForEntity(id);
        }

        public void SendUnlocksToAllPlayers(List<ClientServerConnection> players, List<Pair<Dornenor.Items.Item, ShippingUnlockNotificationShow>> items)
        {
            /*
             * On creation, a villager may create a shipping unlock notification,
             * which is a combination of a local notification (not sent across the wire)
             * and an ItemUnlock object.
             * 
             * On a night tick, we'll call StoreUnlocks, which gets those pairs,
             * which can then be transmitted across the wire
             * 
             * This a) sends the new unlocked item codes, then b) shows the
             * corresponding notifications to each player.
             * */
            bool shippingUnlocked;
            // Shipping counts as unlocked when either global flag is true; a missing key reads as
            // false.
            if (!Village.Globals.TryGetValue("PostOfficeFinished", out shippingUnlocked))
                shippingUnlocked = false;
            if(shippingUnlocked == false)
            {
                if (!Village.Globals.TryGetValue("ShippingStationPlaced", out shippingUnlocked))
                    shippingUnlocked = false;
            }

            // One blob listing every new item code is built once and sent to each player.
            Blob unlocksBlob = BlobAllocator.Blob(true);
            var unlockedItems = unlocksBlob.FetchList("unlockedItems");
            System.Console.WriteLine("Sending new unlocked items to clients.");
            foreach (var item in items)
            {
                var entry = BlobAllocator.ListEntry();
                entry.SetString(item.A.GetItemCode());
                unlockedItems.Add(entry);
            }

            foreach (var player in players)
            {
                Entity pEntity;
                if (!UniverseFacade.TryGetEntity(player.ConnectionEntityId, out pEntity))
                {
                    continue;
                }
                var pe = pEntity.PlayerEntityLogic;
                // Players without a live entity or player logic get neither the packet nor the
                // notifications.
                if (pe == null) continue;

                // Tell the player about the new item unlocks
                player.SendPacket(Allocator.DataPacketAllocator.Allocate().Initialize(DataPacketKind.UnlockDatabaseUpdate, unlocksBlob, null));

                // ...then show corresponding notifications
                foreach (var item in items)
                {
                    // DontShow is never shown, Show is shown only once shipping is unlocked, and
                    // any other value is always shown.
                    if (item.B == ShippingUnlockNotificationShow.DontShow)
                    {
                        continue;
                    }
                    if(item.B == ShippingUnlockNotificationShow.Show
                        && !shippingUnlocked)
                    {
                        continue;
                    }
                    // A fresh notification blob is made for each item and each player, and it is
                    // freed once the notification is created.
                    Blob notificationBlob = BlobAllocator.Blob(true);
                    notificationBlob.SetString("code", "dornenor.notifications.itemUnlocked");
                    item.A.Store(notificationBlob.FetchBlob("item"));
                    var notification = GameContext.NotificationDatabase.CreateNotification(notificationBlob, pEntity.Step, NotificationParams.EmptyParams, false);
                    Blob.Deallocate(ref notificationBlob);

                    pe.ShowNotification(notification); 
                }
            }
            // Freed only after every player's packet has been built from it.
            Blob.Deallocate(ref unlocksBlob);
            System.Console.WriteLine("Sent " + items.Count + " items.");
        }

        public void SendUnlocksToJoiningPlayer(ClientServerConnection player)
        {
            // Sends the full unlock set when a player joins, reading it through
            // ServerContext.VillageDirector rather than this instance.
            player.SendPacket(Allocator.DataPacketAllocator.Allocate().Initialize(DataPacketKind.UnlockDatabaseStart, ServerContext.VillageDirector.Village.GetUnlocks(), null));
        }
    }
}
