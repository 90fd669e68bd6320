/*
 * Holds three idle scripts. Each makes one decision, starts another script for the villager, and
 * then ends. The Tomti script uses a village global to decide whether the villager moves, can be
 * given gifts, and refuses night teleport. The illiterate script picks one of four idle animations
 * by weight. Morel sometimes emotes about its quest. Otherwise it picks weighted activities, and
 * the weights depend on how close it stands to Cirahna's home totem. When
 * MoveToIntendedDestinationScript is picked, a destination is set first.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Behavior.Entities;
using Dornenor.Core;
using Dornenor.Effects;
using Dornenor.Logic;
using Dornenor.TileStates;

namespace Dornenor.Behavior.Scripts
{
    public class TomtiIdleScript : IScript
    {
        public static TomtiIdleScript Instance = new TomtiIdleScript();

        public string Code()
        {
            return "dornenor.script.TomtiIdle";
        }

        public IEnumerable<Timestep> Start(Villager villager)
        {
            bool tomtiCanMove;
            // A missing AllowTomtiMovement key counts the same as false, so the villager stays
            // put.
            if (villager.Village.Globals.TryGetValue("AllowTomtiMovement", out tomtiCanMove) && tomtiCanMove)
            {
                villager.SetShowEntityOnMap();
                // Gifting is switched only when the current state differs, here and in the
                // stationary branch below.
                if (!villager.AcceptsGifts()) villager.SetCanBeGiftedTo(true);
                // Even with movement allowed, a villager marked StayingStill stays visible and
                // giftable, but chills in place and refuses night teleport.
                if (villager.StayingStill)
                {
                    villager.StartScript(ChillingScript.Instance);
                    villager.SetRefuseNightTeleport();
                    yield break;
                }
                // A moving villager uses the generic idle script and clears the night-teleport
                // refusal set by the other branches.
                villager.StartScript(IdleNpcScript.Instance);
                villager.ClearRefuseNightTeleport();
                yield break;
            }
            if (villager.AcceptsGifts()) villager.SetCanBeGiftedTo(false);
            villager.StartScript(ChillingScript.Instance);
            villager.SetRefuseNightTeleport();
            yield break;
        }
    }

    public class IlliterateChillingScript : IScript
    {
        public static IlliterateChillingScript Instance = new IlliterateChillingScript();

        public string Code()
        {
            return "dornenor.script.IlliterateChillingScript";
        }

        public IEnumerable<Timestep> Start(Villager villager)
        {
            // The weights total 50: 15 each for the three calm animations and 5 for kicking a
            // stone.
            IScript subScript = GameContext.RandomSource.WeighedChoice(new[]
                    {
                        new KeyValuePair<double, Func<IScript>>(15, () => StandAroundIdleScript.Instance), 
                        new KeyValuePair<double, Func<IScript>>(15, () => ScratchHeadScript.Instance), 
                        new KeyValuePair<double, Func<IScript>>(15, () => LookAroundIdleScript.Instance), 
                        new KeyValuePair<double, Func<IScript>>(5, () => KickStoneScript.Instance), 
                    });

            villager.Stop();
            villager.StartScript(subScript);
            yield break;
        }
    }

    public class MorelScript : IScript
    {
        public static MorelScript Instance = new MorelScript();
        public static WalkParameters WalkParameters = new WalkParameters { Slow = false, Unimportant = false, Wandering = false };

        public string Code()
        {
            return "dornenor.script.MorelScript";
        }

        public IEnumerable<Timestep> Start(Villager villager)
        {
            // Next(5) > 3 passes only on a roll of 4, so when a quest is active about one decision
            // in five becomes a quest emote.
            if (villager.ActiveQuest != null && GameContext.RandomSource.Next(5) > 3)
            {
                villager.StartScript(QuestEmoteScript.Instance);
                yield break;
            }

            if (villager.StayingStill)
            {
                villager.StartScript(ChillingScript.Instance);
                yield break;
            }

            Villager ciri;
            // If no villager with Cirahna's code exists, the last fallback below picks from the
            // four plain activities.
            if (villager.GetVillage().TryGetVillagerByCode("dornenor.village.character.Cirahna", out ciri))
            {
                if (ciri.HomeTotem != null)
                {
                    IScript choice;
                    // Within 30 units of the centre of Cirahna's home totem, the weights are
                    // Wander 1, Shop 2, MoveTo 10, Chilling 30 and ChillAtHome 10, a total of 53.
                    // Farther away, MoveTo drops to 2 and ChillAtHome rises to 15, a total of 50.
                    if ((ciri.HomeTotem.Location().ToTileCenterVector3D() - villager.Physics().Position).Length() < 30)
                        choice = GameContext.RandomSource.WeighedChoice(new[]
                            {
                                new KeyValuePair<double, Func<IScript>>(1, () => WanderScript.Instance), 
                                new KeyValuePair<double, Func<IScript>>(2, () => CheckOutShopScript.Instance), 
                                new KeyValuePair<double, Func<IScript>>(10, () => MoveToIntendedDestinationScript.Instance), 
                                new KeyValuePair<double, Func<IScript>>(30, () => ChillingScript.Instance), 
                                new KeyValuePair<double, Func<IScript>>(10, () => ChillAtHomeScript.Instance), 
                            });
                    else
                        choice = GameContext.RandomSource.WeighedChoice(new[]
                        {
                            new KeyValuePair<double, Func<IScript>>(1, () => WanderScript.Instance), 
                            new KeyValuePair<double, Func<IScript>>(2, () => CheckOutShopScript.Instance), 
                            new KeyValuePair<double, Func<IScript>>(2, () => MoveToIntendedDestinationScript.Instance), 
                            new KeyValuePair<double, Func<IScript>>(15, () => ChillAtHomeScript.Instance), 
                            new KeyValuePair<double, Func<IScript>>(30, () => ChillingScript.Instance), 
                        });

                    // MoveToIntendedDestinationScript needs a destination set beforehand, so a
                    // spot inside Cirahna's home totem is picked first.
                    if (choice is MoveToIntendedDestinationScript)
                    {
                        PathWalkTarget spot;
                        Waypoint wp;
                        // If no spot can be picked, the choice is drawn again from a list without
                        // MoveTo, so the villager is never started toward an unset destination.
                        if (!ciri.HomeTotem.TryPickRandomObjectPointWithinTotem(villager.GetFacade(), out spot, out wp))
                        {
                            villager.StartScript(GameContext.RandomSource.WeighedChoice(new[]
                                {
                                    new KeyValuePair<double, Func<IScript>>(1, () => WanderScript.Instance), 
                                    new KeyValuePair<double, Func<IScript>>(2, () => CheckOutShopScript.Instance), 
                                    new KeyValuePair<double, Func<IScript>>(15, () => ChillAtHomeScript.Instance), 
                                    new KeyValuePair<double, Func<IScript>>(30, () => ChillingScript.Instance), 
                                }));
                            yield break;
                        }
                        // On arrival, the villager continues with ChillingScript.
                        villager.SetIntendedDestination(spot, wp, ChillingScript.Instance, 0.2f);
                    }
                    villager.StartScript(choice);
                }
                else
                {
                    // With no home totem there is nowhere to move toward, so the same four
                    // activities as the fallback are used.
                    villager.StartScript(GameContext.RandomSource.WeighedChoice(new[]
                        {
                            new KeyValuePair<double, Func<IScript>>(1, () => WanderScript.Instance),
                            new KeyValuePair<double, Func<IScript>>(2, () => CheckOutShopScript.Instance),
                            new KeyValuePair<double, Func<IScript>>(15, () => ChillAtHomeScript.Instance), 
                            new KeyValuePair<double, Func<IScript>>(30, () => ChillingScript.Instance), 
                        }));
                }
            }
            else
            {
                villager.StartScript(GameContext.RandomSource.WeighedChoice(new[]
                        {
                            new KeyValuePair<double, Func<IScript>>(1, () => WanderScript.Instance), 
                            new KeyValuePair<double, Func<IScript>>(2, () => CheckOutShopScript.Instance), 
                            new KeyValuePair<double, Func<IScript>>(15, () => ChillAtHomeScript.Instance), 
                            new KeyValuePair<double, Func<IScript>>(30, () => ChillingScript.Instance), 
                        }));
            }
        }
    }
}
