using Plukit.Base;

namespace Dornenor.Mail
{
    /// <summary>
    /// Builds mails of kind "dornenor.mail.item", reusing the spare mail when it already has that
    /// kind.
    /// </summary>
    public sealed class ItemMailBuilder : IMailBuilder
    {
        public static string KindCode = "dornenor.mail.item";
     
        public MailItem Build(Blob blob, MailDefinition definition, MailItem spare)
        {
            if (spare != null)
            {
                // A spare of another kind cannot be restored in place, so a new mail is made
                // instead.
                if (spare.Kind().Equals(Kind()))
                {
                    spare.Restore(definition, blob);
                    return spare;
                }
            }
            var item = new ItemMailItem();
            item.Restore(definition, blob);
            return item;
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
