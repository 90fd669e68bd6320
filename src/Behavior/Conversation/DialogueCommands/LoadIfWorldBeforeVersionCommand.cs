/*
 * Writes into the dialogue variable bits[1] whether the world was generated with an older game
 * version than the one given in the arguments. The target version is built from major, mid and an
 * optional minor that defaults to 0. The world's version string comes from the world-gen info of
 * the speaker's village.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Behavior.Conversation.DialogueCommands {

	public class LoadIfWorldBeforeVersionCommand : IDialogueCommandBuilder {

		public string Kind { get { return "loadIfWorldBeforeVersion"; } }

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
			var major = int.Parse(bits[2]);
			var mid = int.Parse(bits[3]);
			var minor = 0;
			if (bits.Length > 4) {
				minor = int.Parse(bits[4]);
			}

			// For arguments 1 and 2 with no minor part, the comparison version is 1, 2, 0.
			var compareVersion = new GameVersion(major, mid, minor);

			var version = api.Speaker.GetVillage().VillageDirector.UniverseFacade.GetWorldGenInfo().DornenorVersion;
			// A missing version, or one containing "null", counts as not older, so the variable
			// becomes false.
			if (version.IsNullOrEmpty() || version.Contains("null")) {
				api.SetDialogueVariable(bits[1], new Yarn.Value(false), true);
			} else {
				// The string is first reduced with GetShortVersionString. If that attempt throws,
				// the raw string is parsed instead, and if that also fails, the world is treated
				// as older.
				try {
					var worldVersion = new GameVersion(GameVersion.GetShortVersionString(version));
					api.SetDialogueVariable(bits[1], new Yarn.Value(worldVersion < compareVersion), true);
				} catch {
					try {
						var worldVersion = new GameVersion(version);
						api.SetDialogueVariable(bits[1], new Yarn.Value(worldVersion < compareVersion), true);
					} catch {
						api.SetDialogueVariable(bits[1], new Yarn.Value(true), true);
					}
				}
			}
			yield break;
		}

		public void Verify(string[] bits, Yarn.Dialogue dialogue) {
			if (bits.Length < 4) {
				throw new Exception("Incorrect number of arguments for loadIfWorldBeforeVersion. Needs: variable, majorVersion, midVersion, [opt]minorVersion");
			}
			if (!bits[1].StartsWith("$")) {
				throw new Exception("The first argument must be a variable (Starts with $). Was: " + bits[1]);
			}
			int i;
			if (!int.TryParse(bits[2], out i)) {
				throw new Exception("Unable to parse the second argument as a int. Was: " + bits[2]);
			}
			if (!int.TryParse(bits[3], out i)) {
				throw new Exception("Unable to parse the third argument as a int. Was: " + bits[3]);
			}
			// The minor part is optional, so it is only checked when present.
			if (bits.Length > 4 && !int.TryParse(bits[4], out i)) {
				throw new Exception("Unable to parse the third argument as a int. Was: " + bits[4]);
			}
		}
	}
}
