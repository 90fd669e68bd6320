/*
 * Feeds the clock widget in the web overlay: dial rotation, weather icon, petal count, unread
 * mail, day, season and the creative-mode notice. Each update method stores its values in fields.
 * RefreshDisplay then sends the whole state as one "updateClock" JSON message, so a message always
 * carries every value. UpdateTime and UpdateStatus skip the send when nothing changed, and
 * UpdateTime also does nothing while the clock is closed.
 */
using System;
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Rendering;
using Dornenor.Weather;

namespace Dornenor.Client {

    public class ClockController {

        private bool _open;

        /// <summary>
        /// The rotation last sent, in whole degrees. It lets small phase changes that round to the
        /// same angle skip the send.
        /// </summary>
        private int _lastRotation = 0;
        private long _rotation;
        private string _weatherIcon = "";
        private string _petals = "0";
        private string _unreadMail = "0";
        private int _day = 1;
        private string _season = "dornenor.season.Spring";
        private bool _creativeMode;
        /// <summary>
        /// The -1 and null starting values make sure the first UpdateStatus always sends.
        /// </summary>
        private int _prevPetals = -1;
        private int _prevUnreadMail = -1;
        private bool? _prevCreativeMode;

        private void RefreshDisplay(bool remindMail) {
            var overlayController = ClientContext.WebOverlayRenderer;
            var message = BlobAllocator.Blob(true);
            message.SetLong("rotation", _rotation);
            message.SetString("weather", _weatherIcon);
            message.SetString("petals", _petals);
            message.SetString("day", ClientContext.LanguageDatabase.GetTranslationString("dornenor.season.date." + IntegerStrings.ToString(_day)));
            message.SetString("creativeModeStatus", _creativeMode ? ClientContext.LanguageDatabase.GetTranslationString("singleplayer.creativeModeEnabled") : "");
            message.SetString("season", ClientContext.LanguageDatabase.GetTranslationString(_season));
            message.SetString("unreadMail", _unreadMail);
            message.SetBool("remindMail", remindMail);
            overlayController.Call("updateClock", message.ToString());
            Blob.Deallocate(ref message);
        }

        public void UpdateTime(float phase) {
            if (!_open) return;
            // Phase starts at 0.14 ends at 1.14
            var normalisedPhase = (phase - 0.14f).Wrap(0f, 1f);
            var rotation = (int)Math.Round(normalisedPhase * 360f - 135);
            if (rotation == _lastRotation) return;
            _lastRotation = rotation;
            _rotation = rotation;

            RefreshDisplay(false);
        }

        public ClockController() {
            Bind();
        }

        private void Bind() {
            var overlay = ClientContext.WebOverlayRenderer;
            overlay.Bind("onClockHide", OnHide);
            overlay.Bind("onClockOpen", OnOpen);
        }

        /// <summary>
        /// Unlike Hide, this callback from the overlay clears _open without sending anything back.
        /// </summary>
        private void OnHide(string args) {
            _open = false;
        }

        private void OnOpen(string args) {
            _open = true;
        }

        public void Show() {
            if (_open) return;
            _open = true;
            var overlay = ClientContext.WebOverlayRenderer;
            overlay.Call("openClock");
        }

        public void UpdateWeather(WeatherSpecification weather) {
            _weatherIcon = weather.Icon;
            RefreshDisplay(false);
        }

        public void UpdateDate(int day, int season) {
            // The incoming day is zero-based. For example, day 0 looks up
            // "dornenor.season.date.1".
            _day = day + 1;
            _season = SeasonHelper.GetCode(SeasonHelper.FromInt(season));
            RefreshDisplay(false);
        }

        public void UpdateStatus(int petals, bool creativeMode, int unreadMail) {
            var dirty = false;

            if (petals != _prevPetals) {
                _prevPetals = petals;
                _petals = IntegerStrings.ToString(petals);
                dirty = true;
            }

            if (unreadMail != _prevUnreadMail) {
                _prevUnreadMail = unreadMail;
                _unreadMail = IntegerStrings.ToString(unreadMail);
                dirty = true;
            }

            if (_prevCreativeMode != creativeMode) {
                _prevCreativeMode = creativeMode;
                _creativeMode = creativeMode;
                dirty = true;
            }

            if (dirty) RefreshDisplay(false);
        }

        public void Refresh() {
            var wasOpen = _open;
            Reset();

            // Sends the full state even while the clock is closed, then reopens it only if it was
            // open before.
            RefreshDisplay(false);

            if (wasOpen)
                Show();
        }

        
        public void Hide() {
            if (!_open) return;
            _open = false;
            var overlay = ClientContext.WebOverlayRenderer;
            overlay.Call("closeClock");
        }

        public void Reset() {
            _open = false;
        }

        /// <summary>
        /// The only path that sends remindMail as true. Every later refresh sends false.
        /// </summary>
        public void TriggerNewDayMail() {
            RefreshDisplay(true);
        }
    }
}
