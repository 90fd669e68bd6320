using System;
using System.Linq;
using Plukit.Base;

namespace Dornenor.Logic {
	/// <summary>
	/// Cached enum values and names, indexed by the enum's integer value, so the enum values must
	/// run 0..n-1 in order.
	/// </summary>
	public static class ControlAxisHelper {
		public static readonly ControlAxis[] Values = Enum.GetValues(typeof(ControlAxis)).OfType<ControlAxis>().ToArray();
		private static readonly string[] String = Enum.GetValues(typeof(ControlAxis)).OfType<ControlAxis>().Select(InnerAsString).ToArray();

		public static bool[] ServerImportantClickAxis;

		static ControlAxisHelper() {
			ServerImportantClickAxis = new bool[Values.Length];
			for (var i = 0; i < ServerImportantClickAxis.Length; i++) {
				// Every click axis, from Main on in declaration order, is marked server-important, so
				// new axes placed after it inherit this.
				ServerImportantClickAxis[i] = (i >= (int)ControlAxis.Main);
			}
		}

		public static string AsString(ControlAxis controlAxis) {
			return String[(int)controlAxis];
		}

		[AllowBoxing]
		private static string InnerAsString(ControlAxis controlAxis) {
			return controlAxis.ToString();
		}
	}
}
