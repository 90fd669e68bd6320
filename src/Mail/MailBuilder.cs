using Plukit.Base;

namespace Dornenor.Mail
{
    /// <summary>
    /// Builds plain mails of kind "dornenor.mail.general", reusing the spare mail when its kind
    /// matches.
    /// </summary>
    public sealed class MailBuilder : IMailBuilder
    {
        public MailItem Build(Blob blob, MailDefinition definition, MailItem spare)
        {
            if (spare != null)
            {
                // Only a spare of the same kind can be restored in place; otherwise a new mail is
                // made.
                if (spare.Kind().Equals(Kind()))
                {
                    spare.Restore(definition, blob);
                    return spare;
                }
            }
            var mail = new MailItem();
            mail.Restore(definition, blob);
            return mail;
        }

        public string Kind()
        {
            return "dornenor.mail.general";
        }

        public void Dispose()
        {
            
        }
    }
}
