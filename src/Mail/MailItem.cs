/*
 * Base mail backed by a MailDefinition. It stores only its code, kind and read flag, and takes
 * sender, subject, body and icons from the definition when displayed. Subclasses override Store,
 * Restore and Display to add their own state.
 */
using Plukit.Base;
using Dornenor.Mail.MailComponents;

namespace Dornenor.Mail
{
    public class MailItem
    {
        public int MailSlot;

        public MailDefinition Definition { get; private set; }
        public bool Read { get; protected set; }

        public MailItem()
        {
            Definition = null;
        }

        public virtual void Store(Blob blob)
        {
            // Dereferences Definition; mail types that have none override Store.
            blob.SetString("code", Definition.Code);
            blob.SetString("kind", Kind());
            blob.SetBool("read", Read);
        }

        public virtual void Restore(MailDefinition config, Blob blob)
        {
            Definition = config;
            Read = blob.GetBool("read", false);
        }

        public virtual void Display(Blob blob)
        {
            blob.SetString("sender", ClientContext.LanguageDatabase.GetTranslationString(Definition.Sender));
            blob.SetString("subject", ClientContext.LanguageDatabase.GetTranslationString(Definition.Subject));
            blob.SetBool("read", Read);
            blob.SetString("body", ClientContext.LanguageDatabase.GetTranslationString(Definition.Body));
            blob.SetString("icon", Definition.Icon);
            blob.SetString("readIcon", Definition.ReadIcon);
        }

        public void MarkRead()
        {
            Read = true;
        }

        public virtual string Kind()
        {
            return Definition.Kind;
        }

        public virtual bool Same(MailItem other)
        {
            if (other.Definition == null) return false;
            return Definition.Code == other.Definition.Code;
        }

        /// <summary>
        /// Copies by round-tripping through a temporary blob and MailDatabase.CreateMail. The
        /// builder for the stored kind therefore decides the type of the copy and may refill spare
        /// instead of allocating.
        /// </summary>
        public MailItem Clone(MailItem spare)
        {
            var tempBlob = BlobAllocator.Blob(true);
            Store(tempBlob);
            var result = GameContext.MailDatabase.CreateMail(tempBlob, spare);
            Blob.Deallocate(ref tempBlob);
            return result;
        }
        
        /// <summary>
        /// One shared instance for null mails; NullMailItemBuilder hands out this same object.
        /// </summary>
        public static MailItem NullMail = new NullMailItem();
    }
}
