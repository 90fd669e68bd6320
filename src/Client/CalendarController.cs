/*
 * Keeps the client's calendar overlay in step with its web UI: it stores the last calendar blob,
 * fills in translated strings and forwards the blob to the overlay renderer through named calls.
 * State is split across two flags. _open is set when this side asks the overlay to open, and
 * _active is set when the overlay reports back through the bound onShowCalendar callback; OnHide
 * clears both. Show does nothing until UpdateCalendar has run once. Refresh and Reset replay the
 * stored blob so the overlay can be rebuilt. UpdateTranslations resends only the translated
 * strings, built from the season and festival codes kept from the last update.
 */
using Plukit.Base;
using Dornenor.Rendering;

namespace Dornenor.Client
{
    public class CalendarController
    {
        /// <summary>
        /// Set by Show when it asks the overlay to open; cleared by Hide, Reset and the overlay's
        /// hide callback.
        /// </summary>
        private bool _open;
        /// <summary>
        /// Set only by the overlay's onShowCalendar callback, so it confirms that the overlay
        /// actually opened.
        /// </summary>
        private bool _active;
        private string _seasonCode;
        /// <summary>
        /// Becomes true when UpdateCalendar has pushed data; until then Show returns without
        /// opening.
        /// </summary>
        private bool _dataSet;
        /// <summary>
        /// Own clone of the last calendar blob, which Reset feeds back into UpdateCalendar.
        /// </summary>
        private Blob _calendarData;
        /// <summary>
        /// Festival codes from the last update that carried a festivals section; UpdateTranslations
        /// re-translates these.
        /// </summary>
        private Lyst<string> _festCodes = new Lyst<string>();

        public CalendarController()
        {
            Bind();
        }

        public bool IsOpen()
        {
            return _open;
        }

        public bool CaptureInput()
        {
            // Input is claimed as soon as either side considers the calendar up, so there is no
            // gap between requesting the open and the overlay confirming it.
            return _open || _active;
        }

        public bool PauseGame()
        {
            return _open || _active;
        }

        public bool IsVisible()
        {
            return _open && _active;
        }

        private void Bind()
        {
            var renderer = ClientContext.WebOverlayRenderer;
            renderer.Bind("onShowCalendar", OnShow);
            renderer.Bind("onHideCalendar", OnHide);
        }

        public void Show()
        {
            if (!_dataSet)
                return;
            if (_open)
                return;
            _open = true;

            var renderer = ClientContext.WebOverlayRenderer;
            renderer.Call("openCalendar", null, null, null, null, null, null);
        }

        private void OnShow(string arg)
        {
            _active = true;
        }

        public void Hide()
        {
            if (!_open)
                return;
            _open = false;

            var renderer = ClientContext.WebOverlayRenderer;
            renderer.Call("closeCalendar", null, null, null, null, null, null);
        }

        private void OnHide(string arg)
        {
            // A hide event from an overlay that never confirmed showing is ignored, and _open is
            // left as it was.
            if (!_active)
                return;
            _open = false;
            _active = false;
            ClientContext.UserInput.ResetDialogueLookTimer();
        }

        public void Refresh()
        {
            // Captured before Reset clears _open, so the calendar reopens only if it was open
            // before.
            var open = _open;
            // Reset sets _dataSet again only when stored data exists; with none, the later Show
            // stays blocked.
            _dataSet = false;
            Reset();
            if (open)
                Show();
        }

        public void Reset()
        {
            _open = false;
            _active = false;

            if (_calendarData != null)
            {
                UpdateCalendar(_calendarData);
            }
        }

        public void UpdateCalendar(Blob data)
        {
            _seasonCode = data.GetString("seasonCode");
            data.SetString("seasonName", ClientContext.LanguageDatabase.GetTranslationString(_seasonCode));
            data.SetString("noEvent",
                ClientContext.LanguageDatabase.GetTranslationString("dornenor.calendar.NoEvent"));
            data.SetString("today",
                ClientContext.LanguageDatabase.GetTranslationString("dornenor.calendar.Today"));
            // The festival list is replaced only when the blob has a festivals section; otherwise
            // the previous codes are kept.
            if (data.Contains("festivals"))
            {
                _festCodes.Clear();
                var fest = data.GetBlob("festivals");
                var count = fest.GetLong("festCount");
                // Entries are sub-blobs keyed by index text; for example, festCount 2 reads "0"
                // and "1".
                for (var i = 0; i < count; i++)
                {
                    var f = fest.GetBlob(IntegerStrings.ToString(i));
                    var code = f.GetString("code");
                    f.SetString("name", ClientContext.LanguageDatabase.GetTranslationString(code));
                    _festCodes.Add(code);
                }
            }
            // When Reset passes in the stored blob itself, no clone is made and the fresh
            // translations are written into it in place.
            if (data != _calendarData) _calendarData = data.Clone();

            var renderer = ClientContext.WebOverlayRenderer;
            renderer.Call("calendarUpdate", _calendarData.ToString(), null, null, null, null, null);

            _dataSet = true;
        }

        public void UpdateTranslations()
        {
            // Before the first update there is no season code and nothing to translate.
            if (_seasonCode.IsNullOrEmpty())
                return;

            var seasonTranslations = BlobAllocator.Blob(true);

            seasonTranslations.SetString("seasonName", ClientContext.LanguageDatabase.GetTranslationString(_seasonCode));
            seasonTranslations.SetString("noEvent",
                ClientContext.LanguageDatabase.GetTranslationString("dornenor.calendar.NoEvent"));
            seasonTranslations.SetString("today",
                ClientContext.LanguageDatabase.GetTranslationString("dornenor.calendar.Today"));

            foreach (var code in _festCodes)
                seasonTranslations.SetString(code, ClientContext.LanguageDatabase.GetTranslationString(code));

            var renderer = ClientContext.WebOverlayRenderer;
            renderer.Call("calendarUpdateTranslations", seasonTranslations.ToString(), null, null, null, null, null);

            Blob.Deallocate(ref seasonTranslations);
        }
    }
}
