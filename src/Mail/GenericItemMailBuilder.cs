/*
 * Builds generic item mail entries from a blob and definition, restoring into the given spare when
 * its kind matches this builder's kind code and creating a new item otherwise.
 */
using System;
using Plukit.Base;

namespace Dornenor.Mail {
	public sealed class GenericItemMailBuilder : IMailBuilder, IDisposable {
		public static string KindCode = "dornenor.mail.generic.item";

		public MailItem Build(Blob blob, MailDefinition definition, MailItem spare) {
			if(spare != null) {
				if(spare.Kind().Equals(Kind())) {
					spare.Restore(definition, blob);
					return spare;
				}
			}
			
			var mail = new GenericItemMailItem();
			mail.Restore(definition, blob);
			return mail;
		}

		public string Kind() {
			return KindCode;
		}

		public void Dispose() {
		}
	}
}
