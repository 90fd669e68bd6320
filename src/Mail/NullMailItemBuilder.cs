/*
 * Builder for the null kind that ignores its blob, definition and spare and always returns the one
 * shared MailItem.NullMail instance.
 */
using Plukit.Base;

namespace Dornenor.Mail
{
    public sealed class NullMailItemBuilder : IMailBuilder
    {
        public static string KindCode = "dornenor.mail.null";

        public MailItem Build(Blob blob, MailDefinition definition, MailItem spare)
        {
            return MailItem.NullMail;
        }

        public string Kind()
        {
            return KindCode;
        }

        public void Dispose()
        {
            
        }
    }
}
