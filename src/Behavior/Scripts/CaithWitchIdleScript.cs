/*
 * Keeps a villager fainted in place until the village's CirahnaSaved flag is set, then restores
 * its normal state and hands it to a follow-up script picked by weights. While fainted, each pass
 * first checks for a player interaction, installs a custom collision shape once, blocks gifts and
 * night teleporting, and waits out one faint emote loop. After release it undoes those changes and
 * sometimes plays a quest emote. Otherwise it picks among idle scripts whose weights depend on
 * whether the villager has a home totem and how close it stands to the Morel villager's home
 * totem.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Plukit.Base;
using Dornenor.Behavior.Entities;
using Dornenor.Core;
using Dornenor.Logic;

namespace Dornenor.Behavior.Scripts
{
    public class CaithWitchIdleScript : IScript
    {

        /// <summary>
        /// Shared instance with no fields of its own; all per-villager state lives in the locals of
        /// the Start iterator.
        /// </summary>
        public static CaithWitchIdleScript Instance = new CaithWitchIdleScript();


        public string Code()
        {
            return "dornenor.script.CaithWitchIdle";
        }
        /// <summary>
        /// Each yielded Timestep is the step at which the iterator wants to resume, and every exit
        /// path starts another script.
        /// </summary>
        public IEnumerable<Timestep> Start(Villager villager)
        {
            // Fixed vertical coordinates for the centres of the sphere and riser cylinder built
            // below.
            const double CollisionSphereHeight = -0.6375;
            const double RiserHeight = -1.421875;

            // The flag is read again on each resume, so the faint lasts until something else sets
            // it; there is no timeout.
            while (!villager.Village.CirahnaSaved)
            {
                // Checked before anything else, so a click leads to dialogue even on the pass that
                // would install the collision shape.
                if (villager.PeekWasInteracted(out EntityId id))
                {
                    // Look suppression is switched on and left on here; the dialogue script takes
                    // over from this state.
                    villager.SetSuppressLook(true);

                    villager.StartScript(PlayerDialogueScript.Instance);
                    yield break;
                }

                // Keeps the one-unit upward teleport and the shape setup from repeating on later
                // passes, as long as SetNonDefaultBoundingBox leaves this flag set; the release
                // code after the loop checks the same flag to undo it.
                if (villager.Physics().ForceNonDefaultCollisionBox == false)
                {
                    villager.Physics().Teleport(villager.Physics().Position + new Vector3D(0, 1, 0));

                    var bodyType = villager.Entity().VillagerEntityLogic.CharacterDesign().ResolveBodyType();
                    // The heading becomes a unit vector, then is scaled to half a body height, so
                    // the sphere and riser sit that far ahead on X and Z; for example, a
                    // BodyHeight of 2 puts them one unit forward.
                    var headingVec = villager.Entity().Logic.Heading().ToVector().Normalized();
                    headingVec *= bodyType.BodyHeight / 2f;

                    // The box, sphere and cylinder sizes all come from the resolved body type, so
                    // each character design gets shapes in proportion to its body.
                    var bounds = Shape.MakeBox(new Vector3D(-bodyType.ShoulderHeight, -1.471875, -bodyType.ShoulderHeight), new Vector3D(bodyType.BodyHeight * 2, bodyType.BodyHeight, bodyType.BodyHeight * 2));
                    var shape = Shape.MakeSphere(new Vector3D(headingVec.X, CollisionSphereHeight, headingVec.Z), bodyType.BodyRadius / 2f);
                    var riser = Shape.MakeCylinder(new Vector3D(headingVec.X, RiserHeight, headingVec.Z), bodyType.RiserRadius, bodyType.RiserHeight / 2f);

                    villager.Physics().SetNonDefaultBoundingBox(bounds, shape, riser);
                    
                }

                // Applied again on every pass, so if other code re-enables gifting or night
                // teleport, the change lasts at most until the current emote ends.
                if (villager.AcceptsGifts()) villager.SetCanBeGiftedTo(false);
                villager.SetRefuseNightTeleport();

                // Resumes after the duration the emote call returns, so one faint loop animation
                // plays per pass.
                yield return villager.Step + villager.Emote("dornenor.emote.Faint.loop");
            }

            // Undoes the faint state: gifts come back on, map visibility returns if the entity
            // logic hides it, and the default bounding box is rebuilt from the same body type.
            if (!villager.AcceptsGifts()) villager.SetCanBeGiftedTo(true);
            if (villager.EntityLogic != null && villager.EntityLogic.HideFromMap) villager.SetShowEntityOnMap();
            if (villager.Entity().Physics.ForceNonDefaultCollisionBox)
            {
                villager.Physics().ResetVillagerBoundingBox(villager.Entity().VillagerEntityLogic.CharacterDesign().ResolveBodyType());
            }

            // A villager with a quest goes to the quest emote only when the roll exceeds 3, which
            // is one chance in five if rolls run from 0 to 4; every other case picks an idle
            // script below.
            if (villager.ActiveQuest != null && GameContext.RandomSource.Next(5) > 3)
            {
                villager.StartScript(QuestEmoteScript.Instance);
                yield break;
            }

            // Weight given to ChillAtHomeScript in every table below: 20 with a home totem, 3
            // without.
            int waitAtHomeChance = villager.HomeTotem != null ? 20 : 3;

            // If Morel exists and has a home totem, that totem decides the table; otherwise the
            // villager's own home totem decides.
            if (villager.GetVillage().TryGetVillagerByCode("dornenor.village.character.Morel", out Villager v) && v.HomeTotem != null)
            {
                // With a home totem (wait weight 20), a villager within 30 units of Morel's home
                // totem gives MoveToIntendedDestinationScript weight 20 out of a total of 103
                // (20+3+5+5+40+10+20); farther away it gets 3 out of 86.
                var choice = (v.HomeTotem.Location().ToTileCenterVector3D()-villager.Physics().Position).Length() < 30 ? 
                    GameContext.RandomSource.WeighedChoice(
                        new[]
                        {
                            new KeyValuePair<double, System.Func<IScript>>(waitAtHomeChance, () => ChillAtHomeScript.Instance),
                            new KeyValuePair<double, System.Func<IScript>>(3, () => CheckOutShopScript.Instance),
                            new KeyValuePair<double, System.Func<IScript>>(5, () => WanderScript.Instance),
                            new KeyValuePair<double, System.Func<IScript>>(5, () => WanderForestScript.Instance),
                            new KeyValuePair<double, System.Func<IScript>>(40, () => ChillingScript.Instance),
                            new KeyValuePair<double, System.Func<IScript>>(10, () => SearchGroundScript.Instance),
                            new KeyValuePair<double, System.Func<IScript>>(20, () => MoveToIntendedDestinationScript.Instance)
                        })
                :
                    GameContext.RandomSource.WeighedChoice(
                        new[]
                        {
                            new KeyValuePair<double, System.Func<IScript>>(waitAtHomeChance, () => ChillAtHomeScript.Instance),
                            new KeyValuePair<double, System.Func<IScript>>(3, () => CheckOutShopScript.Instance),
                            new KeyValuePair<double, System.Func<IScript>>(3, () => MoveToIntendedDestinationScript.Instance),
                            new KeyValuePair<double, System.Func<IScript>>(5, () => WanderScript.Instance),
                            new KeyValuePair<double, System.Func<IScript>>(5, () => WanderForestScript.Instance),
                            new KeyValuePair<double, System.Func<IScript>>(10, () => SearchGroundScript.Instance),
                            new KeyValuePair<double, System.Func<IScript>>(40, () => ChillingScript.Instance)
                        });

                // A move is started only after a destination inside Morel's home totem has been
                // found and stored.
                if (choice is MoveToIntendedDestinationScript)
                {
                    // If no point in Morel's home totem can be picked, the move is dropped, a
                    // table without it is used instead, and this script ends.
                    if (!v.HomeTotem.TryPickRandomObjectPointWithinTotem(villager.GetFacade(), out PathWalkTarget spot, out Waypoint wp))
                    {
                        villager.StartScript(GameContext.RandomSource.WeighedChoice(
                                new[]
                                {
                                    new KeyValuePair<double, System.Func<IScript>>(waitAtHomeChance, () => ChillAtHomeScript.Instance),
                                    new KeyValuePair<double, System.Func<IScript>>(3, () => CheckOutShopScript.Instance),
                                    new KeyValuePair<double, System.Func<IScript>>(5, () => WanderScript.Instance),
                                    new KeyValuePair<double, System.Func<IScript>>(5, () => WanderForestScript.Instance),
                                    new KeyValuePair<double, System.Func<IScript>>(10, () => SearchGroundScript.Instance),
                                    new KeyValuePair<double, System.Func<IScript>>(40, () => ChillingScript.Instance)
                                }
                            ));
                        yield break;
                    }
                   
                    // Set before the chosen script starts, with ChillingScript and 0.2f passed
                    // along as they are.
                    villager.SetIntendedDestination(spot, wp, ChillingScript.Instance, 0.2f);
                }
                villager.StartScript(choice);
            }
            else if (villager.HomeTotem != null)
            {
                // Same six entries as the fallback above; here waitAtHomeChance is 20, so
                // ChillAtHomeScript gets 20 out of a total of 83.
                villager.StartScript(GameContext.RandomSource.WeighedChoice(
                            new[]
                            {
                                new KeyValuePair<double, System.Func<IScript>>(waitAtHomeChance, () => ChillAtHomeScript.Instance),
                                new KeyValuePair<double, System.Func<IScript>>(3, () => CheckOutShopScript.Instance),
                                new KeyValuePair<double, System.Func<IScript>>(5, () => WanderScript.Instance),
                                new KeyValuePair<double, System.Func<IScript>>(5, () => WanderForestScript.Instance),
                                new KeyValuePair<double, System.Func<IScript>>(10, () => SearchGroundScript.Instance),
                                new KeyValuePair<double, System.Func<IScript>>(40, () => ChillingScript.Instance)
                            }
                        ));
            }
            else
            {
                // Reached only when the villager has no home totem, so waitAtHomeChance is 3 and
                // ChillAtHomeScript gets 3 out of 66.
                villager.StartScript(GameContext.RandomSource.WeighedChoice(
                            new[]
                            {
                                new KeyValuePair<double, System.Func<IScript>>(waitAtHomeChance, () => ChillAtHomeScript.Instance),
                                new KeyValuePair<double, System.Func<IScript>>(3, () => CheckOutShopScript.Instance),
                                new KeyValuePair<double, System.Func<IScript>>(5, () => WanderScript.Instance),
                                new KeyValuePair<double, System.Func<IScript>>(5, () => WanderForestScript.Instance),
                                new KeyValuePair<double, System.Func<IScript>>(10, () => SearchGroundScript.Instance),
                                new KeyValuePair<double, System.Func<IScript>>(40, () => ChillingScript.Instance)
                            }
                        ));
            }
        }
    }
}
