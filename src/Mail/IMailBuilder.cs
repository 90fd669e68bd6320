/*
 * Disposable interface, keyed by Kind, that builds a MailItem from a blob and a definition, given
 * a spare item.
 */
using System;
using System.Reflection;
using Plukit.Base;

namespace Dornenor.Mail {
	[Obfuscation(Exclude = true)]
	public interface IMailBuilder : IDisposable {
		MailItem Build(Blob blob, MailDefinition definition, MailItem spare);
		string Kind();
	}
}
