/*
 * Holds a control hint's code, class context and translation as one immutable value that can be
 * read from and written to a Blob and compared by all three strings.
 */
using System;
using Plukit.Base;

namespace Dornenor.Input {
	public struct ControlHintContext : IEquatable<ControlHintContext> {
		public readonly string Code;
		public readonly string Class;
		public readonly string Translation;

		private ControlHintContext(string code, string classContext, string translation) {
			Code = code;
			Class = classContext;
			Translation = translation;
		}

		/// <summary>
		/// Reads only code and class and leaves the translation empty. A parsed context and one
		/// from CreateFromTranslation with the same code and class are therefore not Equal.
		/// </summary>
		public static ControlHintContext Parse(Blob blob) {
			return new ControlHintContext(blob.GetString("code"), blob.GetString("class"), "");
		}

		public static ControlHintContext CreateFromTranslation(string code, string translation, string classContext = "") {
			return new ControlHintContext(code, classContext, translation);
		}

		public void ToBlob(Blob blob) {
			// An empty or null class switches the written record into translation mode. The class
			// is then stored as an empty string rather than null.
			bool useTranslation = false;

			string context = Class;
			if (string.IsNullOrEmpty(context)) {
				useTranslation = true;
				context = "";
			}

			blob.SetString("code", Code);
			blob.SetBool("useTranslation", useTranslation);
			blob.SetString("class", context);
			blob.SetString("translation", Translation);
		}

		public bool Equals(ControlHintContext other) {
			return string.Equals(Code, other.Code) && string.Equals(Class, other.Class) && string.Equals(Translation, other.Translation);
		}

		public override bool Equals(object obj) {
			var other = (ControlHintContext)obj;
			return string.Equals(Code, other.Code) && string.Equals(Class, other.Class) && string.Equals(Translation, other.Translation);
		}

		public override int GetHashCode() {
			// The fields are weighted by 1, 13 and 169, so the same strings placed in different
			// fields give different sums; for example, swapping Code "a" and Class "b" changes the
			// hash.
			return Code.GetHashCode() * 13 + Class.GetHashCode() + Translation.GetHashCode() * 169;
		}
	}
}
