/*
 * Placeholder mail with no definition and no state. Restore ignores its input, Store writes just
 * the null kind and an empty code, and any two null mails compare as the same.
 */
using Plukit.Base;

namespace Dornenor.Mail
{
    public class NullMailItem : MailItem
    {
        /// <summary>
        /// Internal, so code outside this assembly uses the shared MailItem.NullMail.
        /// </summary>
        internal NullMailItem()
        {
        }

        public override string Kind()
        {
            return NullMailItemBuilder.KindCode;
        }

        public override void Restore(MailDefinition config, Blob blob)
        {
        }

        public override void Store(Blob blob)
        {
            blob.SetString("kind", Kind());
            blob.SetString("code", "");
        }

        public override bool Same(MailItem other)
        {
            return other is NullMailItem;
        }
    }
}
