/*
 * An exception whose message is the given translation key.
 */
using System;

namespace Dornenor.Translation {
	public class TranslateException : Exception {
		public TranslateException(string translationKey, Exception exception=null) : base(translationKey, exception) {}
	}
}
