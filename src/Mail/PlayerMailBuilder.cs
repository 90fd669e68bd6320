/*
 * Builder for player-written mails. A spare whose kind is already the player kind is restored in
 * place and returned; any other spare is left untouched and a new PlayerMailItem is restored from
 * the blob. The definition passed on is ignored by PlayerMailItem.Restore.
 */
using Plukit.Base;

namespace Dornenor.Mail
{
    public sealed class PlayerMailBuilder : IMailBuilder
    {
        public static string KindCode = "dornenor.mail.player";
        
        public MailItem Build(Blob blob, MailDefinition definition, MailItem spare)
        {
            if (spare != null)
            {
                if (spare.Kind().Equals(Kind()))
                {
                    spare.Restore(definition, blob);
                    return spare;
                }
            }
            var mail = new PlayerMailItem();
            mail.Restore(definition, blob);
            return mail;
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
