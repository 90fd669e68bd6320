/*
 * Tracks one player's state for a single achievement: the components built from its configuration,
 * its unlock flags, and a change flag for polling. MatchAndRegisterProgress feeds progress to
 * every component. Once all components are complete and any requirement is met, it unlocks the
 * achievement and revalidates the achievements this one unlocks through the AchievementsList.
 * Store and Restore persist the flags and the component state.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Logic;

namespace Dornenor.Achievements {
	public class Achievement {
		public bool Unlocked { get; protected set; }
		public bool CreativeUnlock { get; private set; }
		public bool Progressed { get; protected set; }
		public readonly AchievementConfiguration Config;
		/// <summary>
		/// Set when a component reports progress, and cleared only by HasProgressChanged with reset
		/// true.
		/// </summary>
		private bool _progressUpdated;
		private readonly List<IAchievementComponent> _components;

		public Achievement(Dictionary<string, IAchievementComponentBuilder> builders, AchievementConfiguration config, bool validate, bool server) {

			_components = new List<IAchievementComponent>();

			Config = config;
			// Only builders whose kind key appears as a sub-blob of the configuration add a
			// component.
			foreach (var pair in builders) {
				Blob value;
				if (config.Config.TryGetBlob(pair.Key, out value))
					_components.Add(pair.Value.Instance(value, validate, server));
			}

		}

		public void StoreProgressForDisplay(Entity avatar, Blob blob) {
			blob.SetString("name", this.Config.Code);
			foreach (var component in _components) {
				component.StoreProgressForDisplay(avatar, blob.FetchBlob("components"));
			}
		}

		public void Store(Blob blob) {
			blob.SetString("code", Config.Code);
			blob.SetBool("unlocked", Unlocked);
			blob.SetBool("creativeUnlock", CreativeUnlock);
			blob.SetBool("progressed", Progressed);
			blob.SetBool("progressUpdate", _progressUpdated);

			foreach (var component in _components) {
				component.Store(blob);
			}
		}

		public void Restore(Blob blob) {
			Unlocked = blob.GetBool("unlocked");
			CreativeUnlock = blob.GetBool("creativeUnlock", false);
			Progressed = blob.GetBool("progressed");
			_progressUpdated = blob.GetBool("progressUpdate");

			foreach (var component in this._components) {
				Blob value;
				if (blob.TryGetBlob(component.Kind(), out value))
					component.Restore(value);
			}

		}

		public bool HasProgressChanged(bool reset) {
			var state = _progressUpdated;
			if (reset) _progressUpdated = false;
			return state;
		}

		public bool MatchAndRegisterProgress(Entity avatar, Blob progress, AchievementsList achieveList, bool revalidate = false) {
			if (Unlocked) return false;

			var progressChanged = false;
			var allComplete = true;

			// With ProgressesWithoutRequirement, an achievement whose requirement is still locked
			// keeps advancing its components but cannot unlock below.
			var requirementLocked = Config.Requirement != null && !achieveList.IsUnlocked(Config.Requirement);
			if (requirementLocked && !Config.ProgressesWithoutRequirement)
				return false;

			foreach (var component in _components) {
				if (revalidate) {
					if (component.RevalidateCurrentProgress(avatar)) progressChanged = true;
					if (!component.Completed()) allComplete = false;
				}
				else {
					if (component.MatchAndRegisterProgress(avatar, progress)) progressChanged = true;
					if (!component.Completed()) allComplete = false;
				}
			}

			// With no components, allComplete stays true. Dependent achievements are revalidated
			// so that progress they gathered while locked can unlock them now.
			if (allComplete && !requirementLocked) {
				Unlocked = true;
				CreativeUnlock |= avatar.PlayerEntityLogic.CreativeModeEnabled();
				achieveList.NotifyAchievementUnlocked(this);

				foreach (var config in Config.Unlocks) {
					achieveList.GetAchievement(config)
						.MatchAndRegisterProgress(avatar, progress, achieveList, true);
				}
			}

			// Unlocking alone does not set these flags; only a component reporting a change does.
			if (progressChanged) {
				Progressed = true;
				_progressUpdated = true;
			}

			return progressChanged;
		}

		public bool TryGetComponentProgress(String componentCode, out int progress) {
			foreach (var component in _components)
			{
				// The first component with a matching kind answers; with no match, progress is 0
				// and the result is false.
				if(component.Kind() != componentCode)
					continue;
		
				progress = component.GetProgress();
				return true;
			}
			progress = 0;
			return false;
		}

		public void CheckAchievement() { }

		public void FriendlyUnlock(bool creativeMode) {
			Unlocked = true;
			CreativeUnlock |= creativeMode;
			Progressed = true;
		}

		/// <summary>
		/// Unlike FriendlyUnlock, this marks the universe as cheated; neither method notifies the
		/// list or revalidates dependents.
		/// </summary>
		public void ForceUnlock(EntityUniverseFacade facade) {
			facade.SetCheated();
			Unlocked = true;
			CreativeUnlock |= facade.IsCreativeModeEnabled();
			Progressed = true;
		}
	}
}
