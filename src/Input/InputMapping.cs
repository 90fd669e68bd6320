/*
 * Describes one physical input bound to an action: its source device, the code on that device, an
 * optional modality and an optional peripheral color, all read from and written to a Blob. Parse
 * and ToBlob share the keys "source", "scanCode", "modal" and "peripheralColor", and all three
 * sources store their code under "scanCode". Only the code property that matches Source is set.
 * Same compares modality and input code, while SameInputCode ignores modality. GetInputCode casts
 * whichever code applies into an InputAxisCode.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Core;
using Color = Microsoft.Xna.Framework.Color;

namespace Dornenor.Input {
	public struct InputMapping {
		public enum InputMappingModality {
			None,
			MainUp,
			MainDown,
			InterfaceLetters,
			NoShiftControlAlt
		}

		public InputMappingSource Source { get; private set; }

		public ScanCode KeyboardScanCode { get; private set; }
		public GamePadAxis GamePadAxis { get; private set; }
		public MouseAxis MouseAxis { get; private set; }

		public InputMappingModality Modality { get; private set; }

		public Color PeripheralColor { get; internal set; }

		/// <summary>
		/// Enum names are matched case-insensitively. An unknown name makes Enum.Parse throw
		/// ArgumentException.
		/// </summary>
		public static InputMapping Parse(Blob blob) {
			var result = new InputMapping {
				Source = (InputMappingSource)Enum.Parse(typeof(InputMappingSource), blob.GetString("source"), true)
			};

			switch (result.Source) {
				case InputMappingSource.Keyboard:
					result.KeyboardScanCode = (ScanCode)Enum.Parse(typeof(ScanCode), blob.GetString("scanCode"), true);
					break;
				case InputMappingSource.Controller:
					result.GamePadAxis = (GamePadAxis)Enum.Parse(typeof(GamePadAxis), blob.GetString("scanCode"), true);
					break;
				case InputMappingSource.Mouse:
					result.MouseAxis = (MouseAxis)Enum.Parse(typeof(MouseAxis), blob.GetString("scanCode"), true);
					break;
				// Enum.Parse also accepts numeric strings, so a source written as a number outside
				// the three handled members ends up here.
				default: throw new ArgumentOutOfRangeException();
			}

			// Without a "modal" key the modality stays at its default, None, which matches ToBlob
			// leaving None out.
			if (blob.Contains("modal")) {
				result.Modality = (InputMappingModality)Enum.Parse(typeof(InputMappingModality), blob.GetString("modal"), true);
			}

			// A missing color becomes Transparent, the same value ToBlob treats as no color and
			// omits.
			result.PeripheralColor = blob.Contains("peripheralColor") ? ColorMath.ParseString(blob.GetString("peripheralColor")) : Color.Transparent;

			return result;
		}

		/// <summary>
		/// Each Create overload sets Source to match its code type and leaves the other two code
		/// properties and PeripheralColor unset.
		/// </summary>
		public static InputMapping Create(GamePadAxis scanCode, InputMappingModality modal) {
			return new InputMapping {
				Source = InputMappingSource.Controller,
				GamePadAxis = scanCode, Modality = modal
			};
		}

		public static InputMapping Create(ScanCode scanCode, InputMappingModality modal) {
			return new InputMapping {
				Source = InputMappingSource.Keyboard,
				KeyboardScanCode = scanCode, Modality = modal
			};
		}

		public static InputMapping Create(MouseAxis scanCode, InputMappingModality modal) {
			return new InputMapping {
				Source = InputMappingSource.Mouse,
				MouseAxis = scanCode, Modality = modal
			};
		}

		public void ToBlob(Blob config) {
			// Names come from the helper dictionaries, whose indexer throws KeyNotFoundException
			// for a value not defined in the enum.
			config.SetString("source", InputMappingSourceHelper.Mapping[this.Source]);

			switch (this.Source) {
				case InputMappingSource.Keyboard:
					config.SetString("scanCode", ScanCodeHelper.Mapping[this.KeyboardScanCode]);
					break;
				case InputMappingSource.Controller:
					config.SetString("scanCode", GamePadAxisHelper.Mapping[this.GamePadAxis]);
					break;
				case InputMappingSource.Mouse:
					config.SetString("scanCode", MouseAxisHelper.Mapping[this.MouseAxis]);
					break;
				default: throw new ArgumentOutOfRangeException();
			}

			// None and Transparent are left out because Parse's defaults restore them when the
			// keys are missing.
			if (Modality != InputMappingModality.None) {
				config.SetString("modal", InputMappingModalityHelper.Mapping[this.Modality]);
			}

			if (PeripheralColor != Color.Transparent) {
				config.SetString("peripheralColor", ColorMath.ToString(PeripheralColor));
			}
		}

		/// <summary>
		/// PeripheralColor is ignored, so two mappings that differ only in color count as the same.
		/// </summary>
		public bool Same(InputMapping other) {
			if (this.Modality != other.Modality) {
				return false;
			}
			return SameInputCode(other);
		}

		/// <summary>
		/// Mappings from different sources never match, even when their codes share a numeric
		/// value.
		/// </summary>
		public bool SameInputCode(InputMapping other) {
			if (this.Source != other.Source) {
				return false;
			}

			switch (this.Source) {
				case InputMappingSource.Keyboard:
					return this.KeyboardScanCode == other.KeyboardScanCode;
				case InputMappingSource.Controller:
					return this.GamePadAxis == other.GamePadAxis;
				case InputMappingSource.Mouse:
					return this.MouseAxis == other.MouseAxis;
				default:
					throw new ArgumentOutOfRangeException();
			}
		}

		/// <summary>
		/// Converts by numeric value with no lookup or range check.
		/// </summary>
		internal InputAxisCode GetInputCode() {
			switch (this.Source) {
				case InputMappingSource.Keyboard:
					return (InputAxisCode)KeyboardScanCode;
				case InputMappingSource.Controller:
					return (InputAxisCode)GamePadAxis;
				case InputMappingSource.Mouse:
					return (InputAxisCode)MouseAxis;
				default:
					throw new ArgumentOutOfRangeException();
			}
		}

		/// <summary>
		/// Supplies the names that ToBlob writes under "modal", built once in the static
		/// constructor.
		/// </summary>
		public class InputMappingModalityHelper {
			public static readonly Dictionary<InputMappingModality, string> Mapping = new Dictionary<InputMappingModality, string>();
			public static readonly Dictionary<InputMappingModality, string> TranslationKeys = new Dictionary<InputMappingModality, string>();
			public static string[] Names;
			public static InputMappingModality[] Values;

			/// <summary>
			/// Keys take the form "dornenor.inputMappingModality.&lt;Name&gt;", e.g.
			/// "dornenor.inputMappingModality.MainUp".
			/// </summary>
			static InputMappingModalityHelper() {
				Names = Enum.GetNames(typeof(InputMappingModality));
				Values = Enum.GetValues(typeof(InputMappingModality)).AsQueryable().Cast<InputMappingModality>().ToArray();
				for (var i = 0; i < Names.Length; i++) {
					// As in the other helpers, a repeated value would make Add throw during type
					// initialization.
					Mapping.Add(Values[i], Names[i]);
					TranslationKeys[Values[i]] = "dornenor.inputMappingModality." + Names[i];
				}
			}

			public static string GetTranslationKey(InputMappingModality inputMappingModality) {
				return TranslationKeys[inputMappingModality];
			}
		}
	}
}
