/*
 * Holds the data shared by all quest kinds (id, giver and target villagers, expiry day, reward
 * pool name and kind code) and leaves dialogue, emotes, completion checks and items to subclasses.
 * Store and Restore write and read the same keys, so a builder can recreate a quest by calling
 * Restore on an instance made with the internal parameterless constructor. By default, completing
 * or expiring a quest concludes it in the player's quest log.
 */
using System;
using Plukit.Base;
using Dornenor.Behavior;
using Dornenor.Behavior.Conversation;
using Dornenor.Logic;
using Dornenor.Player;

namespace Dornenor.Activities {
	public abstract class QuestDefinition {
		public long ID { get; private set; }
		public VillagerId Giver { get; private set; }
		public VillagerId Target { get; private set; }
		public int ExpiryDate { get; private set; }
		public string RewardPool { get; private set; }
		public string KindCode { get; private set; }

		public QuestDefinition(long id, string kindCode, VillagerId giver, VillagerId target, int expiry,
			string rewardPool) {
			ID = id;
			ExpiryDate = expiry;
			RewardPool = rewardPool;
			Giver = giver;
			Target = target;
			KindCode = kindCode;
		}

		/// <summary>
		/// Leaves every property unset until Restore fills them.
		/// </summary>
		internal QuestDefinition() {
		}

		public Quest Instance() {
			return new Quest(this);
		}

		protected abstract String PickQuestEmote();
		public long PlayQuestEmote(Villager v) {
			return v.Emote(this.PickQuestEmote());
		}

		public abstract void SetupQuestDialogueVariables(DialogueState dialogue);
		public abstract bool Completable(PlayerEntityLogic pel);

		public abstract DialogueSpecification PickQuestDialogue();
		public abstract DialogueSpecification PickExpiryDialogue();

		/// <summary>
		/// Completing and expiring end in the same ConcludeQuest call unless a subclass overrides
		/// them.
		/// </summary>
		public virtual void CompleteQuest(PlayerEntityLogic pel) {
			pel.QuestLog.ConcludeQuest(this);
		}

		public virtual void ExpireQuest(PlayerEntityLogic pel) {
			pel.QuestLog.ConcludeQuest(this);
		}

		public virtual void CleanupQuest() {
		}

		public abstract void Setup(IDirectorUniverseFacade facade);

		public virtual void Store(Blob blob) {
			blob.SetString("giver", Giver.ToString());
			blob.SetString("target", Target.ToString());
			blob.SetLong("expiry", ExpiryDate);
			blob.SetString("rewards", RewardPool);
			blob.SetString("kind", KindCode);
			blob.SetLong("id", ID);
		}

		public virtual void Restore(Blob blob) {
			Giver = VillagerId.Parse(blob.GetString("giver"));
			// Saved data without a target falls back to the giver, and a missing id restores as 0.
			if (blob.Contains("target")) Target = VillagerId.Parse(blob.GetString("target"));
			else Target = Giver;
			ExpiryDate = (int)blob.GetLong("expiry");
			RewardPool = blob.GetString("rewards");
			KindCode = blob.GetString("kind");
			ID = blob.GetLong("id", 0L);
		}
		public ItemStack GetReward() {
			// Only the first stack spawned from the reward pool is handed out.
			return GameContext.TreasureDatabase.Spawn(RewardPool)[0];
		}

		public abstract ItemStack StarterItem();

		public abstract void SetAccepted(Villager villager);

		public abstract String GenerateUniqueCode();

		public abstract String GetQuestTitle();

		public abstract bool ContainsVillager(Villager v);
	}
}
