/*
 * Builds, once, the name and translation-key tables for every InterfaceLogicalButton, and
 * classifies each button by whether it repeats and by its peripheral color. Unlike the game button
 * helper, it keeps the name and value arrays local and the key table private, so keys are reached
 * only through GetTranslationKey. Each switch throws ArgumentOutOfRangeException for a value it
 * has no case for.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;

namespace Dornenor.Input {
	public class InterfaceLogicalButtonHelper {
		public static readonly Dictionary<InterfaceLogicalButton, string> Mapping = new Dictionary<InterfaceLogicalButton, string>();
		private static readonly Dictionary<InterfaceLogicalButton, string> TranslationKeys = new Dictionary<InterfaceLogicalButton, string>();
		public static IEqualityComparer<InterfaceLogicalButton> EqualityComparer = new Comparer();

		static InterfaceLogicalButtonHelper() {
			string[] names = Enum.GetNames(typeof(InterfaceLogicalButton));
			InterfaceLogicalButton[] values = Enum.GetValues(typeof(InterfaceLogicalButton)).AsQueryable().Cast<InterfaceLogicalButton>().ToArray();
			for (int i = 0; i < names.Length; i++) {
				// Add throws on a repeated value, which would fail type initialization.
				Mapping.Add(values[i], names[i]);
				// Enter, for example, gets the key "dornenor.interfaceLogicalButton.Enter".
				TranslationKeys[values[i]] = "dornenor.interfaceLogicalButton." + names[i];
			}
		}

		public static string GetTranslationKey(InterfaceLogicalButton gameLogicalButton) {
			return TranslationKeys[gameLogicalButton];
		}

		/// <summary>
		/// Directional moves, scrolling and Previous/Next return true. Enter, Back, Accept, Reset
		/// and all tab buttons return false.
		/// </summary>
		public static bool IsRepeaty(InterfaceLogicalButton key) {
			switch (key) {
				case InterfaceLogicalButton.Enter: return false;
				case InterfaceLogicalButton.Up: return true;
				case InterfaceLogicalButton.Down: return true;
				case InterfaceLogicalButton.Left: return true;
				case InterfaceLogicalButton.Right: return true;
				case InterfaceLogicalButton.Back: return false;
				case InterfaceLogicalButton.Accept: return false;
				case InterfaceLogicalButton.ScrollUp: return true;
				case InterfaceLogicalButton.ScrollDown: return true;
				case InterfaceLogicalButton.ScrollLeft: return true;
				case InterfaceLogicalButton.ScrollRight: return true;
				case InterfaceLogicalButton.Previous: return true;
				case InterfaceLogicalButton.Next: return true;
				case InterfaceLogicalButton.PreviousTab: return false;
				case InterfaceLogicalButton.NextTab: return false;
				case InterfaceLogicalButton.TabUp: return false;
				case InterfaceLogicalButton.TabDown: return false;
				case InterfaceLogicalButton.Reset: return false;
				case InterfaceLogicalButton.Tab1: return false;
				case InterfaceLogicalButton.Tab2: return false;
				case InterfaceLogicalButton.Tab3: return false;
				case InterfaceLogicalButton.Tab4: return false;
				case InterfaceLogicalButton.Tab5: return false;
				default:
					throw new ArgumentOutOfRangeException();
			}
		}

		/// <summary>
		/// Enter, Accept, Back and Reset are orange, Previous/Next and the tab buttons are purple,
		/// and direction and scroll buttons are red. Previous/Next repeat yet share purple with the
		/// tabs, which do not repeat.
		/// </summary>
		public static Color PeripheralColor(InterfaceLogicalButton key) {
			switch (key) {
				case InterfaceLogicalButton.Enter:
					return Color.Orange;
				case InterfaceLogicalButton.Accept:
					return Color.Orange;
				case InterfaceLogicalButton.Back:
					return Color.Orange;
				case InterfaceLogicalButton.Reset:
					return Color.Orange;

				case InterfaceLogicalButton.Previous:
				case InterfaceLogicalButton.Next:
				case InterfaceLogicalButton.PreviousTab:
				case InterfaceLogicalButton.NextTab:
				case InterfaceLogicalButton.TabUp:
				case InterfaceLogicalButton.TabDown:
				case InterfaceLogicalButton.Tab1:
				case InterfaceLogicalButton.Tab2:
				case InterfaceLogicalButton.Tab3:
				case InterfaceLogicalButton.Tab4:
				case InterfaceLogicalButton.Tab5:
					return Color.Purple;

				case InterfaceLogicalButton.Up:
				case InterfaceLogicalButton.Down:
				case InterfaceLogicalButton.Left:
				case InterfaceLogicalButton.Right:
				case InterfaceLogicalButton.ScrollUp:
				case InterfaceLogicalButton.ScrollDown:
				case InterfaceLogicalButton.ScrollLeft:
				case InterfaceLogicalButton.ScrollRight:
					return Color.Red;

				default:
					throw new ArgumentOutOfRangeException();
			}
		}

		/// <summary>
		/// Equality and hash both come from the integer value, so equal buttons always hash alike.
		/// </summary>
		private class Comparer : IEqualityComparer<InterfaceLogicalButton> {
			bool IEqualityComparer<InterfaceLogicalButton>.Equals(InterfaceLogicalButton x, InterfaceLogicalButton y) {
				return x == y;
			}

			int IEqualityComparer<InterfaceLogicalButton>.GetHashCode(InterfaceLogicalButton obj) {
				return (int) obj;
			}
		}
	}
}
