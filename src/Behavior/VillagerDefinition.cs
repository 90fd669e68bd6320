/*
 * Builds a villager definition from a config blob by reading codes, flags and dialogue pool names,
 * resolving personality and job through the server databases, restoring regards, and instantiating
 * components from the registered general component builders whose keys appear in the blob. When
 * the blob names an offmap, it also links the villager to that offmap template. Validate is a
 * separate pass that looks up each referenced design, outfit, dialogue, pool, reputation level and
 * mail code without using the results, and it rejects static villagers whose personality can leave
 * town. Dispose releases the components and sets Components to null, so later component lookups on
 * a disposed definition fail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Plukit.Base;
using Dornenor.Behavior.Regards;
using Dornenor.Core;
using Dornenor.WorldGen.Structures;
using Extensions = Plukit.Base.Extensions;

namespace Dornenor.Behavior
{
	public class VillagerDefinition
	{
		public string Code { get; private set; }
		public string Name;
		public VillagerPersonality Personality { get; private set; }
		public VillagerJob Job { get; private set; }
		public string InitialDesign { get; private set; }
		public string InitialOutfit { get; private set; }
		public string HomeTotemCode { get; private set; }
		public bool IgnoreTavern { get; private set; }
		public bool IgnoreTotemClaimed { get; private set; }
		public List<Regard> Regards { get; private set; }
		public int RandomRegardsCount { get; private set; }
		public Dictionary<string, string[]> UniqueDialoguePools { get; private set; }
		public Dictionary<string, string[]> RequiredReuptationQuests { get; private set; }
		public string[] RoomieDialoguePools { get; private set; }
		public string GiftDialogue { get; private set; }
		public string IntroductionDialogue { get; private set; }
		public bool HideFromMap { get; private set; }
		public bool GainsRepThroughDialogue { get; private set; }
		public bool OverrideGiftCap { get; private set; }
		public bool QuestVillager { get; private set; }
		public string ArrivalMail { get; private set; }
		public string Polaroid { get; private set; }
		public string ReplacerToolCode { get; private set; }
		public string ToolReplacementVillagerCode { get; private set; }
		public string ReplacingEntityAction { get; private set; }
		public bool ImmediatelyInteractUponChanging { get; private set; }
		public bool AcceptsGifts { get; private set; }
		public string DialogueStoreLocation { get; private set; }
		public bool StaticVillager { get; private set; }
		public Components Components { get; private set; }

		public OffmapTemplate LinkedToOffmap { get; private set; }

		/// <summary>
		/// Sets defaults for subclasses: Code is empty and GainsRepThroughDialogue is true.
		/// RoomieDialoguePools, GiftDialogue, ReplacingEntityAction, DialogueStoreLocation and
		/// LinkedToOffmap stay null, and AcceptsGifts and RandomRegardsCount keep their type
		/// defaults of false and 0.
		/// </summary>
		protected VillagerDefinition(string name, VillagerPersonality personality, VillagerJob job, string homeTotem)
		{
			Code = "";
			Personality = personality;
			Job = job;
			HomeTotemCode = homeTotem;
			IgnoreTavern = false;
			InitialDesign = "";
			InitialOutfit = "";
			Name = name;
			Regards = new List<Regard>();
			IntroductionDialogue = "";
			ArrivalMail = "";
			Polaroid = "";
			Components = new Components();
			UniqueDialoguePools = new Dictionary<string, string[]>();
			RequiredReuptationQuests = new Dictionary<string, string[]>();
			GainsRepThroughDialogue = true;
			QuestVillager = false;
			ReplacerToolCode = "";
			ToolReplacementVillagerCode = "";
			OverrideGiftCap = false;
			StaticVillager = false;
		}

		public VillagerDefinition(Blob config)
		{
			Code = config.GetString("code", "");
			// The personality key has no fallback value, unlike job. The job falls back to "", for
			// which VillagerJobDatabase.Get returns null, so Job is null when the key is absent.
			Personality = ServerContext.VillagerPersonalityDatabase.Get(config.GetString("personality"));
			Job = ServerContext.VillagerJobDatabase.Get(config.GetString("job", ""));
			Name = config.GetString("name");
			InitialDesign = config.GetString("initialDesign", "");
			InitialOutfit = config.GetString("initialOutfit", "");
			HomeTotemCode = config.GetString("homeTotem", "");
			IgnoreTavern = config.GetBool("ignoreTavern", false);
			IgnoreTotemClaimed = config.GetBool("ignoreTotemClaimed", false);
			UniqueDialoguePools = new Dictionary<string, string[]>();
			if (config.Contains("uniqueDialogue"))
			{
				// Each key maps to a list of pool names, flattened to a string array.
				// Dictionary.Add throws if the same key is added twice.
				foreach (var elem in config.GetBlob("uniqueDialogue").KeyValueIteratable)
				{
					var poolArray = elem.Value.List().Select(x => x.GetString()).ToArray();
					UniqueDialoguePools.Add(elem.Key, poolArray);
				}
			}
			RequiredReuptationQuests = new Dictionary<string, string[]>();
			if (config.Contains("requiredReputationQuests"))
			{
				foreach (var elem in config.GetBlob("requiredReputationQuests").KeyValueIteratable)
				{
					var poolArray = elem.Value.List().Select(x => x.GetString()).ToArray();
					RequiredReuptationQuests.Add(elem.Key, poolArray);
				}
			}
			var roomie = config.FetchList("roomieDialogue");
			RoomieDialoguePools = roomie.Select(x => x.GetString()).ToArray();
			IntroductionDialogue = config.GetString("introductionDialogue", "");
			HideFromMap = config.GetBool("hideFromMap", false);
			GainsRepThroughDialogue = config.GetBool("gainsRepThroughDialogue", true);
			QuestVillager = config.GetBool("questVillager", false);
			Regards = new List<Regard>();
			// Each list entry is restored into a fresh Regard in list order; a missing key leaves
			// Regards empty.
			if (config.Contains("regards"))
			{
				var regards = config.FetchList("regards");
				for (var i = 0; i < regards.Count; i++)
				{
					var regard = new Regard();
					regard.Restore(regards[i].Blob());
					Regards.Add(regard);
				}
			}
			GiftDialogue = config.GetString("giftDialogue", "");
			OverrideGiftCap = config.GetBool("overrideGiftCap", false);
			ArrivalMail = config.GetString("arrivalMail", "");
			Polaroid = config.GetString("polaroid", "");
			Components = new Components();
			// Only builders whose key is present in the config produce a component, so a
			// definition carries exactly the components its file mentions.
			foreach (var refPair in GameContext.GeneralComponentBuilders)
			{
				Blob innerBlob;
				if (!config.TryGetBlob(refPair.Key, out innerBlob)) continue;
				Components.SetTypeless(refPair.Value.Instance(innerBlob));
			}
			ReplacerToolCode = config.GetString("replacerToolCode", "");
			ToolReplacementVillagerCode = config.GetString("toolReplacementVillagerCode", "");
			// Without a configured action, the default is the kind code of NoNextEntityAction.
			ReplacingEntityAction = config.GetString("replacingEntityAction", EntityActions.NoNextEntityAction.KindCode());
			ImmediatelyInteractUponChanging = config.GetBool("immediatelyInteractUponChanging", false);
			// The config key is the singular "acceptsGift", and an absent key means gifts are
			// accepted.
			AcceptsGifts = config.GetBool("acceptsGift", true);
			// The value is read as a long and narrowed to int by the cast.
			RandomRegardsCount = (int) config.GetLong("randomRegardsCount", 0);
			DialogueStoreLocation = config.GetString("dialogueStore", "");
			StaticVillager = config.GetBool("staticVillager", false);

			// Set up link to offmap only if defined.
			var mapTemplateCode = config.GetString("linkedToOffmap", "");
			// An empty or missing code leaves LinkedToOffmap null. Otherwise the template must
			// exist and have bounds, and those bounds must not use Return and must teleport to the
			// template's own code. For example, a template with code "cave" whose bounds teleport
			// to "town" throws.
			if (!mapTemplateCode.IsNullOrEmpty())
			{
				OffmapTemplate template;
				if (!ServerContext.StructureDatabase.TryGetOffmapTemplate(mapTemplateCode, out template))
					throw new Exception("Unable to find offmap template with the code: " + mapTemplateCode);

				LinkedToOffmap = template;

				if (!LinkedToOffmap.Bounds.HasValue)
					throw new Exception("Cannot permanently link a villager to an offmap without bounds.");

				if (LinkedToOffmap.Bounds.Value.Return ||
				    LinkedToOffmap.Bounds.Value.TeleportLocation != LinkedToOffmap.Code)
				{
					throw new Exception(
						"Cannot permanently link a villager to an offmap that does not teleport out of bounds villagers back to the same offmap.");
				}
			}
		}

		/// <summary>
		/// Safe to call twice, because the null check skips the second call.
		/// </summary>
		public void Dispose()
		{
			if (Components != null)
			{
				Components.Dispose();
				Components = null;
			}
		}
		/// <summary>
		/// Writes only the code; overrides can add more fields.
		/// </summary>
		public virtual void Store(Blob blob)
		{
			blob.SetString("code", Code);
		}

		/// <summary>
		/// Returns true on the first regard whose concept is Same as the other's concept, and
		/// returns false when Regards is empty.
		/// </summary>
		public bool ContainsSameRegard(Dornenor.Behavior.Regards.Regard other)
		{
			foreach (Regard regard in this.Regards)
			{
				if (regard.Concept.Same(other.Concept))
				{
					return true;
				}
			}
			return false;
		}

		public void Validate()
		{
			// The lookups run even when InitialDesign or InitialOutfit is the empty default.
			GameContext.CharacterDesignDatabase.GetCharacterDesign(InitialDesign);
			GameContext.CharacterDesignDatabase.GetCharacterOutfit(InitialOutfit);
			if (!Extensions.IsNullOrEmpty(IntroductionDialogue))
				GameContext.DialogueDatabase.GetDialogue(IntroductionDialogue);
			if (!Extensions.IsNullOrEmpty(GiftDialogue))
				GameContext.DialogueDatabase.GetDialogue(GiftDialogue);
			foreach (KeyValuePair<string, string[]> pair in UniqueDialoguePools)
			{
				foreach (string poolName in pair.Value)
					GameContext.DialogueDatabase.GetRandomDialogueFromPool(global::Dornenor.Behavior.Conversation.DialogueType.Unique, poolName);
			}
			// Only the reputation-level keys are looked up here; the quest codes in each array are
			// not checked.
			foreach (KeyValuePair<string, string[]> pair in RequiredReuptationQuests)
			{
				GameContext.ReputationDatabase.GetReputationLevel(pair.Key);
			}
			foreach (string poolName in RoomieDialoguePools)
				GameContext.DialogueDatabase.GetRandomDialogueFromPool(global::Dornenor.Behavior.Conversation.DialogueType.Roomie, poolName);

			if (!Extensions.IsNullOrEmpty(ArrivalMail))
				GameContext.MailDatabase.CheckMailCode(ArrivalMail);

			// Combines the definition's own flag with a property of its resolved personality.
			if (StaticVillager && Personality.CanLeaveTown)
				throw new Exception("Static villagers cannot leave town. (This would them to continuously respawn in order to leave.)");
		}
	}
}
