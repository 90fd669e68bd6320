/*
 * Stores one journal dialogue line as a speaker, a translation code and the notification
 * parameters used to fill in that translation. It is a struct, so each copy held in a list is
 * independent, and Restore changes only the variable it is called on.
 */
using System;
using Plukit.Base;
using Dornenor.Notifications;

namespace Dornenor.Journal
{
    public struct JournalDialogueLine
    {
        private string _speaker;
        private string _translationCode;
        private NotificationParams _params;

        public string Speaker
        {
            get
            {
                return this._speaker;
            }
            set
            {
                this._speaker = value;
            }
        }

        public string TranslationCode
        {
            get
            {
                return this._translationCode;
            }
            set
            {
                this._translationCode = value;
            }
        }

        /// <summary>
        /// Creates a line with an empty parameter set; callers use this form before calling
        /// Restore.
        /// </summary>
        public JournalDialogueLine(string speaker, string code)
        {
            this._speaker = speaker;
            this._translationCode = code;
            this._params = new NotificationParams(0);
        }

        public JournalDialogueLine(string speaker, string code, NotificationParams args)
        {
            this._speaker = speaker;
            this._translationCode = code;
            this._params = args;
        }

        public void Store(Blob blob)
        {
            blob.SetString("speaker", this._speaker);
            blob.SetString("translation", this._translationCode);
            // Parameters go into a nested "args" blob, and Restore reads them back from that same
            // key.
            this._params.Store(blob.FetchBlob("args"));
        }

        public void Restore(Blob blob)
        {
            this._speaker = blob.GetString("speaker");
            this._translationCode = blob.GetString("translation");
            this._params.Restore(blob.FetchBlob("args"));
        }

        /// <summary>
        /// Produces the form the client shows, a display name for the speaker and the fully
        /// formatted line text, rather than raw codes.
        /// </summary>
        public void StoreForDisplay(Blob blob)
        {
            string who;
            // Speakers starting with "dornenor." are translation codes; any other speaker is shown
            // as the raw name.
            if (this._speaker.StartsWith("dornenor.")) who = ClientContext.LanguageDatabase.GetTranslationString(this._speaker);
            else who = this._speaker;
            blob.SetString("speaker", who);

            blob.SetString("line", Format());
        }

        /// <summary>
        /// Looks up the translation for the code, then lets the parameters fill it in, so the
        /// result follows whatever language database is loaded.
        /// </summary>
        public string Format()
        {
            return _params.Format(ClientContext.LanguageDatabase.GetTranslationString(this._translationCode));
        }
    }
}
