/*
 * Template for a pet type read from config. It adds to the farm animal template a pet house tile,
 * categories, search and random-pick flags, wander and follow distances, four emote lists and a
 * treasure pool. Validate checks the tile, emote and treasure references once loading is done.
 * Instance rolls a concrete PetSpecification with a random name, design, model and animation
 * jitter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Tiles;
using Dornenor.Translation;

namespace Dornenor.FarmAnimals.Pets
{
    public class PetSpecificationTemplate : FarmAnimalSpecificationTemplate
    {
        public readonly HashSet<string> Categories = new HashSet<string>();
        public bool Searchable { get; private set; }

        public string PetHouse { get; private set; }
        public float WanderRadius { get; private set; }
        public float MaxFollowDistance { get; private set; }

        public string[] SittingEmotes { get; private set; }
        public string[] PickUpEmotes { get; private set; }

        public string[] RollingEmotes { get; private set; }
        public string[] BeggingEmotes { get; private set; }

        public string TreasurePool { get; private set; }

        public bool RandomPet { get; private set; }

        public PetSpecificationTemplate(string file, Blob config) : base(file, config)
        {
            this.PetHouse = config.GetString("petHouse");

            Categories.AddAll(config.FetchList("categories").Select(x => x.GetString()));
            // Every pet gets the "pet" category, whatever its config says.
            this.Categories.Add("pet");
            // Searchable here and RandomPet below both default to true when the config leaves them
            // out.
            this.Searchable = config.GetBool("searchable", true);

            this.WanderRadius = (float)config.GetDouble("wanderRadius");
            this.MaxFollowDistance = (float)config.GetDouble("maxFollowDistance");

            this.SittingEmotes = config.GetBlob("sitting").GetStringList("emotes").ToArray();
            this.PickUpEmotes = config.GetBlob("pickUp").GetStringList("emotes").ToArray();
            this.BeggingEmotes = config.GetBlob("begging").GetStringList("emotes").ToArray();
            this.RollingEmotes = config.GetBlob("rolling").GetStringList("emotes").ToArray();
            this.TreasurePool = config.GetString("treasure", "");
            this.RandomPet = config.GetBool("randomPet", true);
        }

        public override void Validate()
        {
            base.Validate();

            TileConfiguration tileConfiguration;
            // Validation fails for an unknown pet house tile, and below for a treasure pool the
            // treasure database does not have.
            if (!GameContext.TileDatabase.TryGetTileConfiguration(PetHouse, out tileConfiguration))
                throw new Exception("Non-existent pet house tile " + PetHouse + " in FarmAnimal " + Code);
            ValidateEmotes("sitting emote", this.SittingEmotes, true);
            ValidateEmotes("pickup emote", this.PickUpEmotes, true);
            ValidateEmotes("begging emote", this.BeggingEmotes, true);
            ValidateEmotes("rolling emote", this.RollingEmotes, true);

            Dornenor.Treasures.TreasureDatabase.TreasurePool pool;
            if (!GameContext.TreasureDatabase.TryGetPool(TreasurePool, out pool))
                throw new Exception("Non-existent treasure " + TreasurePool + " in FarmAnimal " + Code);
        }

        public override FarmAnimalSpecification Instance(DeterministicRandom random)
        {
            // Name and design are picked at random.
            var name = random.Pick(this.Names);
            var design = random.Pick(this.Designs);
            var specification = new PetSpecification
            {
                Code = Code,
                Name = name,
                CharacterDesign = design.Clone(),
                NudeCharacterDesign = design.Clone(),
            };

            // We should always have at least one model available.
            int pickedModelIndex = random.Next(this.Models.Count);
            specification.CharacterDesign.Model.Model = Models[pickedModelIndex];
            if (this.NudeModels.Count == this.Models.Count)
            {
                specification.NudeCharacterDesign.Model.Model = NudeModels[pickedModelIndex];
            }
            else if (this.NudeModels.Count > 0)
            {
                specification.NudeCharacterDesign.Model.Model = random.Pick(NudeModels);
            }
            specification.AnimationParameters = AnimationParameters;

            // Get some variance in the velocity of each animal of this type
            var animationParameters = specification.AnimationParameters;
            // The jitter factor is scaled by a random value between 1 - f and 1 + f, where f is
            // VelocityRandomizationFactor. For f = 0.1, a factor of 2 ends up between 1.8 and 2.2.
            animationParameters.AnimationJitterFactor *= random.NextFloat(1f - VelocityRandomizationFactor, 1f + VelocityRandomizationFactor);
            // The copy is changed and then assigned back to the specification.
            specification.AnimationParameters = animationParameters;

            return specification;
        }

        /// <summary>
        /// Translates the name key of the pet house tile. SearchByFilter matches text filters
        /// against this name.
        /// </summary>
        public string GetTranslatedPetHouseName(LanguageDatabase lang)
        {
            return lang.GetTranslationString(TileConfiguration.GetNameTranslationString(this.PetHouse));
        }

        public string GetTranslatedPetHouseDescription(LanguageDatabase lang)
        {
            return lang.GetTranslationString(TileConfiguration.GetDescriptionTranslationString(this.PetHouse));
        }
    }
}
