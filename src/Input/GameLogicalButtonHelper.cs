/*
 * Builds name and translation-key tables for every GameLogicalButton value once, in the static
 * constructor. It also classifies each button by whether it is clicky and by its peripheral color.
 * The key lookup indexes a prebuilt dictionary, so it throws KeyNotFoundException for a value the
 * enum does not define. Both switch methods throw ArgumentOutOfRangeException for any value they
 * have no case for. The nested comparer compares and hashes buttons by their integer value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;

namespace Dornenor.Input {
	public class GameLogicalButtonHelper {
		public static readonly Dictionary<GameLogicalButton, string> Mapping = new Dictionary<GameLogicalButton, string>();
		public static readonly Dictionary<GameLogicalButton, string> TranslationKeys = new Dictionary<GameLogicalButton, string>();
		public static string[] Names;
		public static GameLogicalButton[] Values;
		public static IEqualityComparer<GameLogicalButton> EqualityComparer = new Comparer();

		/// <summary>
		/// Name and value arrays pair up by index. Keys take the form
		/// "dornenor.gameLogicalButton.&lt;Name&gt;".
		/// </summary>
		static GameLogicalButtonHelper() {
			// GetNames and GetValues both list members in order of their values, which is what
			// lets the constructor pair Names[i] with Values[i].
			Names = Enum.GetNames(typeof(GameLogicalButton));
			// Cast turns the untyped Array from GetValues into a typed GameLogicalButton array.
			Values = Enum.GetValues(typeof(GameLogicalButton)).AsQueryable().Cast<GameLogicalButton>().ToArray();
			for (var i = 0; i < Names.Length; i++) {
				// Add throws on a repeated key, so two enum names sharing one value would make the
				// type initializer fail. The indexer on the next line would simply keep the later
				// name.
				Mapping.Add(Values[i], Names[i]);
				TranslationKeys[Values[i]] = "dornenor.gameLogicalButton." + Names[i];
			}
		}

		public static string GetTranslationKey(GameLogicalButton gameLogicalButton) {
			return TranslationKeys[gameLogicalButton];
		}

		/// <summary>
		/// Movement, Previous/Next, DropItem, Sneak, Sprint, Jump, Main and Alt return false. Esc,
		/// the menu, chat and view buttons, PickItem, SwitchItem and the ten slot buttons return
		/// true. An enum member added without a case here makes the call throw.
		/// </summary>
		public static bool IsClicky(GameLogicalButton key) {
			switch (key) {
				case GameLogicalButton.Forward: return false;
				case GameLogicalButton.Backward: return false;
				case GameLogicalButton.Left: return false;
				case GameLogicalButton.Right: return false;
				case GameLogicalButton.Previous: return false;
				case GameLogicalButton.Next: return false;
				case GameLogicalButton.DropItem: return false;
				case GameLogicalButton.Sneak: return false;
				case GameLogicalButton.Sprint: return false;
				case GameLogicalButton.Jump: return false;
				case GameLogicalButton.Esc: return true;
				case GameLogicalButton.Main: return false;
				case GameLogicalButton.Alt: return false;
				case GameLogicalButton.Inventory: return true;
				case GameLogicalButton.InventoryDirect: return true;
				case GameLogicalButton.Journal: return true;
				case GameLogicalButton.SwapCameraMode: return true;
				case GameLogicalButton.Chat: return true;
				case GameLogicalButton.ChatCommands: return true;
				case GameLogicalButton.PickItem: return true;
				case GameLogicalButton.SwitchItem: return true;
				case GameLogicalButton.Map: return true;
				case GameLogicalButton.PlayerList: return true;
				case GameLogicalButton.Slot1: return true;
				case GameLogicalButton.Slot2: return true;
				case GameLogicalButton.Slot3: return true;
				case GameLogicalButton.Slot4: return true;
				case GameLogicalButton.Slot5: return true;
				case GameLogicalButton.Slot6: return true;
				case GameLogicalButton.Slot7: return true;
				case GameLogicalButton.Slot8: return true;
				case GameLogicalButton.Slot9: return true;
				case GameLogicalButton.Slot10: return true;
				default:
					throw new ArgumentOutOfRangeException();
			}
		}

		/// <summary>
		/// Movement and Jump are red, item cycling, drop, Sneak, Sprint, Main and Alt are purple,
		/// menu and view buttons are blue, and the slots are light blue. Esc is also red but has
		/// its own case. A member without a case throws.
		/// </summary>
		public static Color PeripheralColor(GameLogicalButton key) {
			switch (key) {
				case GameLogicalButton.Forward:
				case GameLogicalButton.Backward:
				case GameLogicalButton.Left:
				case GameLogicalButton.Right:
				case GameLogicalButton.Jump:
					return Color.Red;

				case GameLogicalButton.Previous:
				case GameLogicalButton.Next:
				case GameLogicalButton.DropItem:
				case GameLogicalButton.Sneak:
				case GameLogicalButton.Sprint:
				case GameLogicalButton.Main:
				case GameLogicalButton.Alt:
					return Color.Purple;

				case GameLogicalButton.Esc:
					return Color.Red;


				case GameLogicalButton.Inventory:
				case GameLogicalButton.InventoryDirect:
				case GameLogicalButton.Journal:
				case GameLogicalButton.SwapCameraMode:
				case GameLogicalButton.Chat:
				case GameLogicalButton.ChatCommands:
				case GameLogicalButton.PickItem:
				case GameLogicalButton.SwitchItem:
				case GameLogicalButton.Map:
				case GameLogicalButton.PlayerList:
					return Color.Blue;

				case GameLogicalButton.Slot1:
				case GameLogicalButton.Slot2:
				case GameLogicalButton.Slot3:
				case GameLogicalButton.Slot4:
				case GameLogicalButton.Slot5:
				case GameLogicalButton.Slot6:
				case GameLogicalButton.Slot7:
				case GameLogicalButton.Slot8:
				case GameLogicalButton.Slot9:
				case GameLogicalButton.Slot10:
					return Color.LightBlue;
				default:
					throw new ArgumentOutOfRangeException();
			}
		}

		/// <summary>
		/// Equality and hash both come from the integer value, so equal buttons always hash alike.
		/// </summary>
		private class Comparer : IEqualityComparer<GameLogicalButton> {
			bool IEqualityComparer<GameLogicalButton>.Equals(GameLogicalButton x, GameLogicalButton y) {
				return x == y;
			}

			int IEqualityComparer<GameLogicalButton>.GetHashCode(GameLogicalButton obj) {
				return (int) obj;
			}
		}
	}
}
