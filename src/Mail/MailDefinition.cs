/*
 * Read-only description of one mail loaded from a .mail asset: its code, kind, texts and icons,
 * plus components built from whichever component blobs the asset contains.
 */
using System;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Mail.MailComponents;

namespace Dornenor.Mail
{
    public class MailDefinition
    {
        public string Code { get; private set; }
        public string Sender { get; private set; }
        public string Subject { get; private set; }
        public string Body { get; private set; }
        public string Kind { get; private set; }
        public string Icon { get; private set; }
        public string ReadIcon { get; private set; }
        public Components Components { get; private set; }

        public MailDefinition(Blob config)
        {
            Code = config.GetString("code");
            Kind = config.GetString("kind");
            Subject = config.GetString("subject");
            Sender = config.GetString("sender");
            Body = config.GetString("body");
            Icon = config.GetString("icon");
            ReadIcon = config.GetString("readIcon");
            Components = new Components();
            // A component is created for each registered builder whose key appears as a sub-blob;
            // keys without a blob are simply absent from Components.
            foreach (var pair in GameContext.GeneralComponentBuilders)
            {
                if (config.TryGetBlob(pair.Key, out var obj)) Components.SetTypeless(pair.Value.Instance(obj));
            }
            // Item mails read their stacks from ItemMailComponent, so a definition of that kind
            // without one fails at load time.
            if (Kind == ItemMailBuilder.KindCode && !Components.Contains<ItemMailComponent>()) throw new Exception("Item mails need an item component!");
        }

        /// <summary>
        /// Nulls Components after disposing it, so a second call does nothing.
        /// </summary>
        public void Dispose()
        {
            if (Components != null)
            {
                Components.Dispose();
                Components = null;
            }
        }
    }
}
