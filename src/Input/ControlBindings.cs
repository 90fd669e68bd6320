/*
 * Builds and keeps the bindings that tie logical gameplay and interface buttons to keyboard, mouse
 * and controller inputs, and turns those inputs into display text. The constructor fills a
 * 256-slot table of scan-code names, which later feeds keyboard translations. Initialize must run
 * before any lookup: it fills the default, custom, scheme and control-hint tables, may pick a
 * scheme from the keyboard language, and then calls UpdateControlScheme. That call points the two
 * current dictionaries at the custom, default or a loaded scheme's tables and hands the flattened
 * mappings to the peripherals manager. The edit methods change whatever tables are current, and
 * Save writes only the custom tables as JSON.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Xna.Framework;
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Input {
    public class ControlBindings {
        /// <summary>
        /// Not a copy: UpdateControlScheme points this at the custom table, the default table or a
        /// loaded scheme's table. It is null until Initialize runs, so lookups made before then
        /// throw.
        /// </summary>
        private Dictionary<GameLogicalButton, List<InputMapping>> _currentGameLogicalMappings;
        private Dictionary<InterfaceLogicalButton, List<InputMapping>> _currentInterfaceLogicalMappings;
        /// <summary>
        /// Flat list of every mapping in the current gameplay table, rebuilt by
        /// InitialisePeripherals. UpdateControlScheme treats an empty list as a sign that the
        /// peripherals still need setting up.
        /// </summary>
        internal List<InputMapping> GameLogicalColoredMappings { get; private set; }
        internal List<InputMapping> InterfaceLogicalColoredMappings { get; private set; }

        /// <summary>
        /// Returns the Windows layout identifier text, or an empty string on other platforms. The
        /// constructor uses it only to write a log line.
        /// </summary>
        private static string GetKeyboardLayoutName() {
            if (!IsWindows) return "";
            // The builder starts out 256 characters long, so the marshaler hands the native call a
            // buffer large enough to fill.
            StringBuilder name = new StringBuilder(new String(' ', 256));
            NativeMethods.GetKeyboardLayoutName(name);
            string lang = name.ToString();

            // Usually their is not 256 characters in the name, so we strip the excess.
            int index = lang.IndexOf('\0');
            // IndexOf gives -1 when no null is present, and then the text is returned whole.
            if (index != -1) {
                lang = lang.Substring(0, index);
            }

            return lang;
        }

        /// <summary>
        /// On Windows the culture comes from the low 16 bits of the current thread's layout handle,
        /// which CultureInfo takes as a language identifier. Elsewhere it falls back to the
        /// installed UI culture, not to any keyboard setting.
        /// </summary>
        private static string GetKeyboardLayoutLanguage() {
            if (!IsWindows) return CultureInfo.InstalledUICulture.Name;
            return new CultureInfo(NativeMethods.GetKeyboardLayout(0).ToInt32() & 0xFFFF).Name;
        }

        /// <summary>
        /// Set in the constructor to the negation of Constants.LanguageAutodetected. Initialize
        /// reads it once and then clears it, so a scheme is picked from the keyboard language at
        /// most once per instance.
        /// </summary>
        private bool _autoDetectControlScheme;
        // The user32 keyboard calls exist only on Windows; elsewhere the scan code names come from passes 1 and 4.
        private static readonly bool IsWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;

        /// <summary>
        /// Filled from the packaged defaults config on each Initialize. Every table uses the helper
        /// comparers for its keys.
        /// </summary>
        private readonly Dictionary<GameLogicalButton, List<InputMapping>> _defaultGameLogicalMappings =
            new Dictionary<GameLogicalButton, List<InputMapping>>(GameLogicalButtonHelper.EqualityComparer);
        private readonly Dictionary<InterfaceLogicalButton, List<InputMapping>> _defaultInterfaceLogicalMappings =
            new Dictionary<InterfaceLogicalButton, List<InputMapping>>(InterfaceLogicalButtonHelper.EqualityComparer);
        /// <summary>
        /// Loaded from the local bindings file, or copied from the defaults when that file is
        /// absent. These are the only tables Save writes.
        /// </summary>
        private readonly Dictionary<GameLogicalButton, List<InputMapping>> _customGameLogicalMappings =
            new Dictionary<GameLogicalButton, List<InputMapping>>(GameLogicalButtonHelper.EqualityComparer);
        private readonly Dictionary<InterfaceLogicalButton, List<InputMapping>> _customInterfaceLogicalMappings =
            new Dictionary<InterfaceLogicalButton, List<InputMapping>>(InterfaceLogicalButtonHelper.EqualityComparer);
        /// <summary>
        /// Three levels: input source, then input code, then hint code, each leading to a
        /// ControlHintContext. It is filled from controlHintContexts.config, and Initialize adds
        /// one entry for every source listed in InputMappingSourceHelper.Mapping.
        /// </summary>
        private readonly Dictionary<InputMappingSource, Dictionary<InputAxisCode, Dictionary<string, ControlHintContext>>> _controlHintMappings =
            new Dictionary<InputMappingSource, Dictionary<InputAxisCode, Dictionary<string, ControlHintContext>>>(InputMappingSourceHelper.EqualityComparer);
        /// <summary>
        /// Keyed by scheme code and loaded from .scheme assets. The custom and default schemes are
        /// not stored here; UpdateControlScheme builds them on demand.
        /// </summary>
        private readonly Dictionary<string, ControlScheme> _controlSchemes = new Dictionary<string, ControlScheme>();
        /// <summary>
        /// Indexed by scan code value, 0 to 255. Pass 4 of the constructor fills any empty slot, so
        /// afterwards every slot holds a non-empty name.
        /// </summary>
        private readonly string[] _scanCodeToStringMapping = new string[256];

        /// <summary>
        /// IsSourceLocked reports these keys as locked for both gameplay and interface buttons.
        /// Both UpdateLogicalMapping overloads throw when asked to change one of them.
        /// </summary>
        public static readonly HashSet<ScanCode> UnMappableScanCodes =
            new HashSet<ScanCode>() {
                ScanCode.Escape, // Escape key
                ScanCode.F2,     // Screenshot
                ScanCode.F5,     // Reload shader
                ScanCode.F6,     // Toggle all shaders
                ScanCode.F7,     // Reload textures
                ScanCode.F8,     // Dump scene
                ScanCode.F11,    // Toggle fullscreen
        };

        /// <summary>
        /// Locked for gameplay buttons in IsSourceLocked. Both UpdateLogicalMapping overloads also
        /// reject these axes, whichever table they are editing.
        /// </summary>
        public static readonly HashSet<GamePadAxis> UnMappableGamePadAxes =
            new HashSet<GamePadAxis>() {
                GamePadAxis.Back, // Toggle menu
        };

        /// <summary>
        /// Locked only for interface buttons. ReplaceInterfaceLogicalMapping and
        /// RemoveInterfaceLogicalMapping throw rather than drop this axis.
        /// </summary>
        public static readonly HashSet<MouseAxis> UnMappableInterfaceMouseAxis =
            new HashSet<MouseAxis>() {
                MouseAxis.Left, // Click element
        };

        /// <summary>
        /// Consulted only by IsSourceLocked, for interface buttons.
        /// </summary>
        public static readonly HashSet<GamePadAxis> UnMappableInterfaceGamePadAxes =
            new HashSet<GamePadAxis>() {
                GamePadAxis.Back, // Toggle menu
        };

        /// <summary>
        /// Save writes to this full path, while Initialize reads the bare file name through
        /// ReadLocalStream.
        /// </summary>
        private readonly String _controlBindingsPath;
        private readonly String _controlBindingsFile;

        /// <summary>
        /// Loads no bindings; Initialize must be called before any mapping lookup, translation or
        /// edit.
        /// </summary>
        public ControlBindings() {
            _autoDetectControlScheme = !Constants.LanguageAutodetected;

            this.GameLogicalColoredMappings = new List<InputMapping>();
            this.InterfaceLogicalColoredMappings = new List<InputMapping>();
            _controlBindingsFile = "controlBindings.json";
            _controlBindingsPath = PathFacade.Combine(GameContext.ContentLoader.LocalContentDirectory, _controlBindingsFile);

            String keyboardLayoutName = GetKeyboardLayoutName();
            Logger.WriteLine("Keyboard layout: " + keyboardLayoutName);

            #region Keyboard scancode to name mapping
            // Slot i holds the extended virtual key for scan code i, for use by pass 3's ToUnicode
            // call. Off Windows the loop condition fails at once and every entry stays zero.
            uint[] virtualKeys = new uint[256];
            for (uint i = 0; IsWindows && i < 256; i++)
                virtualKeys[i] = NativeMethods.MapVirtualKey(i, (uint)NativeMethods.MapVK.MAPVK_VSC_TO_VK_EX);

            // Follow the same preference order as Windows does for translating scancodes, which seems to be:
            // 1. Try and get the US English / QWERTY key name
            // 2. Try and get the current keyboard layout name
            // 3. Try and get the actual Unicode translation
            // 4. Fail to resolving any name for the key and return a formatted hexadecimal string.
            const int bufferSize = 256;
            // An all-zero state array tells ToUnicode that no modifier keys are down, so it yields
            // the unmodified character for each key.
            var keyboardState = new byte[256];

            // Names and values come from the same enum in matching order, so index i pairs a name
            // with its value. Every ScanCode value must lie between 0 and 255, or the indexing
            // below throws.
            var scanCodeNames = Enum.GetNames(typeof(ScanCode));
            var scanCodeValues = Enum.GetValues(typeof(ScanCode));

            // 1. Try and get the US English / QWERTY key name
            for (var i = 0; i < scanCodeNames.Length; i++) {
                // Gives every declared scan code its enum name, and this pass also runs off
                // Windows. When two names share a value, the later one wins.
                _scanCodeToStringMapping[(int)(ScanCode)scanCodeValues.GetValue(i)] = scanCodeNames[i];
            }

            // 2. Try and get the current keyboard layout name
            for (int i = 0; IsWindows && i < 256; i++) {
                var buffer = new StringBuilder(bufferSize);
                // GetKeyNameText reads the scan code from bits 16 to 23 of lParam; for example, i
                // = 0x1E gives 0x1E0000. The extended-key bit stays clear.
                var lParam = i << 16;
                // The call returns how many characters it copied, 0 on failure, and setting Length
                // trims the builder to exactly that. Passing bufferSize - 1 leaves room for the
                // terminator.
                buffer.Length = NativeMethods.GetKeyNameText(lParam, buffer, bufferSize - 1);

                string ch = buffer.ToString();
                // A lone control character, a space, or a character between 127 and 159 is thrown
                // away, so the name from pass 1 stays in place.
                if (ch.Length == 1 &&
                    (ch[0] <= 32  // Control characters and space
                     || (ch[0] >= 127 && ch[0] <= 159))) // Random glyphs
                {
                    ch = null;
                }

                // Only single characters are upper-cased; longer key names are kept as the call
                // returned them.
                if (ch != null && ch.Length == 1) {
                    ch = ch.ToUpper();
                }

                // A usable name from Windows replaces the pass-1 enum name.
                if (!String.IsNullOrEmpty(ch)) {
                    _scanCodeToStringMapping[i] = ch;
                }
            }

            // 3. Try and get the actual Unicode translation
            for (uint i = 0; IsWindows && i < 256; i++) {
                var buffer = new StringBuilder(bufferSize);
                // The return count is not checked; the name is whatever the marshaled buffer holds
                // up to its first null.
                NativeMethods.ToUnicode(virtualKeys[i], 0u, keyboardState, buffer, bufferSize, 0u);

                string ch = buffer.ToString();
                if (ch.Length == 1 &&
                    (ch[0] <= 32  // Control characters and space
                     || (ch[0] >= 127 && ch[0] <= 159))) // Random glyphs
                {
                    ch = null;
                }

                if (ch != null && ch.Length == 1) {
                    ch = ch.ToUpper();
                }

                if (!String.IsNullOrEmpty(ch)) {
                    // A slot that neither pass 1 nor pass 2 named takes the translated character
                    // on its own.
                    if (_scanCodeToStringMapping[i] == null) {
                        _scanCodeToStringMapping[i] = ch;
                    }
                    else {
                        // The upper-cased copy is used only for the comparison; the stored name
                        // keeps its original case.
                        string current = _scanCodeToStringMapping[i];
                        current = current.ToUpper();
                        // A name that already ends with the character is kept. Otherwise the
                        // character goes in front: an existing "Q" with translation "A" becomes
                        // "A(Q)".
                        if (!current.EndsWith(ch)) {
                            _scanCodeToStringMapping[i] = ch + "(" + _scanCodeToStringMapping[i] + ")";
                        }
                    }
                }
            }

            // 4. Fail to resolving any name for the key and use a formatted hexadecimal string
            for (uint i = 0; i < 256; i++) {
                // Any slot still empty gets its index in two hex digits; for example, slot 90
                // becomes "ScanCode_5A". Off Windows this is how every code missing from the enum
                // gets a name.
                if (String.IsNullOrEmpty(_scanCodeToStringMapping[i])) {
                    _scanCodeToStringMapping[i] = "ScanCode_" + i.ToString("X2");
                }
            }
            #endregion
        }

        /// <summary>
        /// user32 entry points used while building the scan-code table and detecting the layout.
        /// Every call site first checks IsWindows.
        /// </summary>
        private static class NativeMethods {
            [DllImport("user32", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.Winapi)]
            public static extern IntPtr GetKeyboardLayout(int keyboardId);

            [DllImport("user32", CharSet = CharSet.Unicode, SetLastError = true)]
            public static extern bool GetKeyboardLayoutName([Out]StringBuilder pwszKLID);

            [DllImport("user32", CharSet = CharSet.Unicode)]
            public static extern uint MapVirtualKey(uint code, uint mapType);

            [DllImport("user32.dll", CharSet = CharSet.Unicode)]
            public static extern int ToUnicode(uint virtualKeyCode, uint scanCode, byte[] keyboardState, [Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder receivingBuffer, int bufferSize, uint flags);

            [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            public static extern Int32 GetKeyNameText(Int32 lParam, [Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder lpString, Int32 bufferSize);

            /// <summary>
            /// Mode 3 maps a scan code to a virtual key that tells left and right variants apart,
            /// and it is the only mode the constructor uses.
            /// </summary>
            public enum MapVK : Int32 {
                MAPVK_VSC_TO_VK_EX = 0x0003
            }
        }

        /// <summary>
        /// The indexer throws for a missing button. LoadFromBlob and CopyFromDefaults give each
        /// current table a list for every button in the helper mapping, so once Initialize has run
        /// these lookups succeed.
        /// </summary>
        public List<InputMapping> MappingForGameLogicalButton(GameLogicalButton logicalButton) {
            return _currentGameLogicalMappings[logicalButton];
        }

        public List<InputMapping> MappingForInterfaceLogicalButton(InterfaceLogicalButton logicalButton) {
            return _currentInterfaceLogicalMappings[logicalButton];
        }

        /// <summary>
        /// Both public overloads turn the button into its current mapping list and share the
        /// private search below.
        /// </summary>
        public bool MappingForControlHintContext(GameLogicalButton logicalButton, InputMappingSource source, out Dictionary<String, ControlHintContext> results, out InputMapping mapping) {
            return this.MappingForControlHintContext(this.MappingForGameLogicalButton(logicalButton), source, out results, out mapping);
        }

        public bool MappingForControlHintContext(InterfaceLogicalButton logicalButton, InputMappingSource source, out Dictionary<String, ControlHintContext> results, out InputMapping mapping) {
            return this.MappingForControlHintContext(this.MappingForInterfaceLogicalButton(logicalButton), source, out results, out mapping);
        }

        /// <summary>
        /// Walks the list in order and skips any candidate that InputMappingSourceHelper.HasFlag
        /// rejects for the requested source. It returns true with that candidate's contexts as soon
        /// as one has hint entries for its input code. If a candidate passes but none has hints, it
        /// returns true with null results and the last passing candidate. If no candidate passes,
        /// it returns false with a default mapping.
        /// </summary>
        private bool MappingForControlHintContext(List<InputMapping> inputs, InputMappingSource source, out Dictionary<String, ControlHintContext> results, out InputMapping mapping) {
            mapping = default(InputMapping);
            bool foundMapping = false;

            foreach (InputMapping candidate in inputs) {
                if (!InputMappingSourceHelper.HasFlag(source, candidate.Source)) {
                    continue;
                }

                foundMapping = true;
                mapping = candidate;

                Dictionary<InputAxisCode, Dictionary<String, ControlHintContext>> candidateMappings = this._controlHintMappings[candidate.Source];
                // A failed TryGetValue sets results to null, and the loop moves on to the next
                // candidate.
                if (candidateMappings.TryGetValue(mapping.GetInputCode(), out results)) {
                    return true;
                }
            }

            results = null;
            return foundMapping;
        }

        /// <summary>
        /// Runs UpdateControlScheme first so the current tables match Constants.ControlScheme; that
        /// call may also reset an unknown scheme code to the default. Any scheme other than custom
        /// is read-only, and then every binding written below is marked locked.
        /// </summary>
        internal void GetKeyBindings(Blob data) {
            this.UpdateControlScheme();

            bool readOnly = Constants.ControlScheme != Constants.ControlSchemeCustom;
            data.SetBool("readOnly", readOnly);

            {
                Blob blob = data.FetchBlob("controlSchemes");
                // Two is added because the custom and default entries are written first, at
                // indexes 0 and 1. The loaded schemes follow from index 2, in dictionary
                // enumeration order.
                blob.SetLong("count", this._controlSchemes.Count + 2);
                int i = 0;
                {
                    Blob item = blob.FetchBlob(IntegerStrings.ToString(i));
                    item.SetString("name", Constants.ControlSchemeCustom);
                    item.SetString("translation", ClientContext.LanguageDatabase.GetTranslationString(Constants.ControlSchemeCustom));
                    // Each description key is the scheme name followed by the
                    // ControlSchemeDescription suffix.
                    item.SetString("description", ClientContext.LanguageDatabase.GetTranslationString(Constants.ControlSchemeCustom + Constants.ControlSchemeDescription));
                    i++;
                }
                {
                    Blob item = blob.FetchBlob(IntegerStrings.ToString(i));
                    item.SetString("name", Constants.ControlSchemeDefault);
                    item.SetString("translation", ClientContext.LanguageDatabase.GetTranslationString(Constants.ControlSchemeDefault));
                    item.SetString("description", ClientContext.LanguageDatabase.GetTranslationString(Constants.ControlSchemeDefault + Constants.ControlSchemeDescription));
                    i++;
                }
                foreach (KeyValuePair<string, ControlScheme> pair in this._controlSchemes) {
                    Blob item = blob.FetchBlob(IntegerStrings.ToString(i));
                    item.SetString("name", pair.Key);
                    item.SetString("translation", ClientContext.LanguageDatabase.GetTranslationString(pair.Key));
                    item.SetString("description", ClientContext.LanguageDatabase.GetTranslationString(pair.Key + Constants.ControlSchemeDescription));
                    i++;
                }
            }

            {
                Blob modalBlob = data.FetchBlob("modalTranslations");
                // One numbered entry per modality, pairing the modality's name with its translated
                // label.
                modalBlob.SetLong("count", InputMapping.InputMappingModalityHelper.Values.Length);
                for (int i = 0; i < InputMapping.InputMappingModalityHelper.Values.Length; i++) {
                    Blob item = modalBlob.FetchBlob(IntegerStrings.ToString(i));
                    item.SetString("name", InputMapping.InputMappingModalityHelper.Names[i]);
                    String translationKey = InputMapping.InputMappingModalityHelper.GetTranslationKey(InputMapping.InputMappingModalityHelper.Values[i]);
                    item.SetString("translation", ClientContext.LanguageDatabase.GetTranslationString(translationKey));
                }
            }

            Blob gameplayBlob = data.FetchBlob("gameplay");
            // Writes one child blob per gameplay button, named by the helper string, holding its
            // translated label and its current bindings.
            foreach (KeyValuePair<GameLogicalButton, string> pair in GameLogicalButtonHelper.Mapping) {
                List<InputMapping> mappings = this._currentGameLogicalMappings[pair.Key];
                Blob buttonBlob = gameplayBlob.FetchBlob(pair.Value);
                buttonBlob.SetString("translation", ClientContext.LanguageDatabase.GetTranslationString(GameLogicalButtonHelper.GetTranslationKey(pair.Key)));
                
                this.KeyLogicalBindings(buttonBlob, mappings, InputMappingType.Gameplay, readOnly);
            }

            Blob interfaceBlob = data.FetchBlob("interface");
            foreach (KeyValuePair<InterfaceLogicalButton, string> pair in InterfaceLogicalButtonHelper.Mapping) {
                List<InputMapping> mappings = this._currentInterfaceLogicalMappings[pair.Key];
                Blob buttonBlob = interfaceBlob.FetchBlob(pair.Value);
                buttonBlob.SetString("translation", ClientContext.LanguageDatabase.GetTranslationString(InterfaceLogicalButtonHelper.GetTranslationKey(pair.Key)));
                
                this.KeyLogicalBindings(buttonBlob, mappings, InputMappingType.Interface, readOnly);
            }
        }

        /// <summary>
        /// Writes a count and then entries "0", "1" and so on. Each entry holds the source, the
        /// helper string for the input, its translation, whether it is locked and its modality.
        /// Locked is true when the scheme is read-only or the input is in a lock set for this
        /// button type. An unknown source throws before its entry is complete.
        /// </summary>
        private void KeyLogicalBindings(Blob buttonBlob, List<InputMapping> mappings, InputMappingType logicalButtonType, bool readOnly) {
            Blob bindingsBlob = buttonBlob.FetchBlob("bindings");
            bindingsBlob.SetLong("count", mappings.Count);
            for (int i = 0; i < mappings.Count; i++) {
                InputMapping mapping = mappings[i];
                Blob mappingBlob = bindingsBlob.FetchBlob(IntegerStrings.ToString(i));

                switch (mapping.Source) {
                    case InputMappingSource.Controller:
                        mappingBlob.SetString("source", "controller");
                        mappingBlob.SetString("value", GamePadAxisHelper.Mapping[mapping.GamePadAxis]);
                        mappingBlob.SetString("translation", this.TranslateMapping(mapping));
                        mappingBlob.SetBool("locked", readOnly || IsSourceLocked(mapping.Source, (InputAxisCode)mapping.GamePadAxis, logicalButtonType));
                        break;
                    case InputMappingSource.Keyboard:
                        mappingBlob.SetString("source", "keyboard");
                        mappingBlob.SetString("value", ScanCodeHelper.Mapping[mapping.KeyboardScanCode]);
                        mappingBlob.SetString("translation", this.TranslateMapping(mapping));
                        mappingBlob.SetBool("locked", readOnly || IsSourceLocked(mapping.Source, (InputAxisCode)mapping.KeyboardScanCode, logicalButtonType));
                        break;
                    case InputMappingSource.Mouse:
                        mappingBlob.SetString("source", "mouse");
                        mappingBlob.SetString("value", MouseAxisHelper.Mapping[mapping.MouseAxis]);
                        mappingBlob.SetString("translation", this.TranslateMapping(mapping));
                        mappingBlob.SetBool("locked", readOnly || IsSourceLocked(mapping.Source, (InputAxisCode)mapping.MouseAxis, logicalButtonType));
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
                mappingBlob.SetString("modal", InputMapping.InputMappingModalityHelper.Mapping[mapping.Modality]);
            }
        }

        /// <summary>
        /// Gameplay buttons lock scan codes and gameplay pad axes, and never mouse axes. Interface
        /// buttons lock the same scan codes, the interface pad set and the interface mouse set. The
        /// code is cast back to the source's own enum, so it must come from that source.
        /// </summary>
        private static bool IsSourceLocked(InputMappingSource source, InputAxisCode code, InputMappingType logicalButtonType) {
            if (logicalButtonType == InputMappingType.Gameplay) {
                switch (source) {
                    case InputMappingSource.Keyboard:
                        return UnMappableScanCodes.Contains((ScanCode)code);
                    case InputMappingSource.Controller:
                        return UnMappableGamePadAxes.Contains((GamePadAxis)code);
                    case InputMappingSource.Mouse:
                        return false;
                    default:
                        throw new ArgumentOutOfRangeException("source", source, null);
                }
            }

            switch (source) {
                case InputMappingSource.Keyboard:
                    return UnMappableScanCodes.Contains((ScanCode)code);
                case InputMappingSource.Controller:
                    return UnMappableInterfaceGamePadAxes.Contains((GamePadAxis)code);
                case InputMappingSource.Mouse:
                    return UnMappableInterfaceMouseAxis.Contains((MouseAxis)code);
                default:
                    throw new ArgumentOutOfRangeException("source", source, null);
            }
        }

        private string LocalKeyboardButtonNameForScanCode(ScanCode scanCode) {
            return _scanCodeToStringMapping[(int)scanCode];
        }

        /// <summary>
        /// Names the mapping suited to the input mode. Only when the button has no mappings at all
        /// does it fall back to the button's own translated label.
        /// </summary>
        public string Translate(GameLogicalButton gameLogicalButton, InputSampleMode mode) {
            List<InputMapping> mappings = this.MappingForGameLogicalButton(gameLogicalButton);
            string translation = this.TranslateMapping(mappings, mode);
            if (translation == null) {
                translation = ClientContext.LanguageDatabase.GetTranslationString(GameLogicalButtonHelper.GetTranslationKey(gameLogicalButton));
            }
            return translation;
        }

        public string Translate(InterfaceLogicalButton interfaceLogicalButton, InputSampleMode mode) {
            List<InputMapping> mappings = this.MappingForInterfaceLogicalButton(interfaceLogicalButton);
            string translation = this.TranslateMapping(mappings, mode);
            if (translation == null) {
                translation = ClientContext.LanguageDatabase.GetTranslationString(InterfaceLogicalButtonHelper.GetTranslationKey(interfaceLogicalButton));
            }
            return translation;
        }

        /// <summary>
        /// Keyboard-and-mouse mode takes the first keyboard or mouse entry, and controller mode
        /// takes the first controller entry. If the list has none of that kind, the first entry is
        /// used. For a list holding one controller entry and then one keyboard entry,
        /// keyboard-and-mouse mode picks index 1 and controller mode picks index 0. Null comes back
        /// only for an empty list, and an unknown mode throws.
        /// </summary>
        private string TranslateMapping(List<InputMapping> mappings, InputSampleMode mode) {
            int index = -1;

            switch (mode) {
                case InputSampleMode.KeyboardMouse:
                    for (int i =0; i < mappings.Count; i++)
                        if (mappings[i].Source == InputMappingSource.Keyboard || mappings[i].Source == InputMappingSource.Mouse) {
                            index = i;
                            break;
                        }
                    break;
                case InputSampleMode.Controller:
                    for (int i = 0; i < mappings.Count; i++)
                        if (mappings[i].Source == InputMappingSource.Controller) {
                            index = i;
                            break;
                        }
                    break;
                default:
                    throw new ArgumentOutOfRangeException("mode");
            }

            if (index < 0) {
                if (mappings.Count > 0) {
                    index = 0;
                }
            }

            if (index >= 0) {
                InputMapping mapping = mappings[index];
                return TranslateMapping(mapping);

            }

            return null;
        }

        /// <summary>
        /// Keyboard names come from the scan-code table built by the constructor. Mouse and pad
        /// names come from the language database through the helpers' translation keys.
        /// </summary>
        public String TranslateMapping(InputMapping mapping) {
            switch (mapping.Source) {
                case InputMappingSource.Keyboard:
                    return this.GetTranslation(mapping.KeyboardScanCode);
                case InputMappingSource.Mouse:
                    return this.GetTranslation(mapping.MouseAxis);
                case InputMappingSource.Controller:
                    return this.GetTranslation(mapping.GamePadAxis);
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        public string GetTranslation(ScanCode code) {
            return this.LocalKeyboardButtonNameForScanCode(code);
        }

        public string GetTranslation(MouseAxis code) {
            return ClientContext.LanguageDatabase.GetTranslationString(MouseAxisHelper.GetTranslationKey(code));
        }

        public string GetTranslation(GamePadAxis code) {
            return ClientContext.LanguageDatabase.GetTranslationString(GamePadAxisHelper.GetTranslationKey(code));
        }

        /// <summary>
        /// The Clear calls are required: LoadFromBlob and the hint loading use Add, which would
        /// throw on keys left by an earlier call. The order also matters, because schemes must be
        /// loaded before language detection, and detection must finish before UpdateControlScheme.
        /// </summary>
        public void Initialize() {
            this._defaultGameLogicalMappings.Clear();
            this._defaultInterfaceLogicalMappings.Clear();
            this._customGameLogicalMappings.Clear();
            this._customInterfaceLogicalMappings.Clear();
            this._controlHintMappings.Clear();
            // Points the current tables at the defaults before loading. UpdateControlScheme later
            // compares these references to decide whether the peripherals need rebuilding.
            this._currentGameLogicalMappings = this._defaultGameLogicalMappings;
            this._currentInterfaceLogicalMappings = this._defaultInterfaceLogicalMappings;

            // The returned strings are discarded; only the lookups are performed.
            foreach (KeyValuePair<GameLogicalButton, string> pair in GameLogicalButtonHelper.TranslationKeys) {
                ClientContext.LanguageDatabase.GetTranslationString(pair.Value);
            }

            foreach (KeyValuePair<GamePadAxis, string> pair in GamePadAxisHelper.TranslationKeys) {
                ClientContext.LanguageDatabase.GetTranslationString(pair.Value);
            }

            {
                Stream stream = GameContext.ContentLoader.ReadStream("defaultControlBindings.config");
                LoadFromStream(stream, this._defaultGameLogicalMappings, this._defaultInterfaceLogicalMappings);
            }

            {
                // A missing local file makes the custom tables a copy of the defaults built from
                // new lists. Adding, removing or replacing custom entries therefore leaves the
                // default lists unchanged.
                Stream stream = GameContext.ContentLoader.ReadLocalStream(this._controlBindingsFile, false);
                if (stream != null) {
                    LoadFromStream(stream, this._customGameLogicalMappings, this._customInterfaceLogicalMappings);
                }
                else {
                    this.CopyFromDefaults();
                }
            }

            LoadSchemes(this._controlSchemes);

            // Takes the first scheme, in dictionary enumeration order, whose MappedLanguages
            // contain the layout's culture name. If none matches, Constants.ControlScheme keeps
            // its value.
            if (this._autoDetectControlScheme) {
                string lang = GetKeyboardLayoutLanguage();
                Logger.WriteLine("Detected input language: " + GetKeyboardLayoutLanguage());
                foreach (KeyValuePair<string, ControlScheme> pair in this._controlSchemes) {
                    if (pair.Value.MappedLanguages.Contains(lang)) {
                        Constants.ControlScheme = pair.Value.Code;
                        break;
                    }
                }
                this._autoDetectControlScheme = false;
            }

            // Binds the current tables to the chosen scheme and pushes the result to the
            // peripherals manager.
            this.UpdateControlScheme();

            {
                // The config is read as controlHintContexts, then one section per source name,
                // then one key per input name, each holding a list of contexts. Input names are
                // parsed into the source's enum, ignoring case, so an unknown name makes
                // Enum.Parse throw. A repeated input code or hint code makes Add throw.
                Stream stream = GameContext.ContentLoader.ReadStream("controlHintContexts.config");
                Blob blob = BlobAllocator.Blob(true);
                blob.LoadJsonStream(stream);
                Blob controlHintContextsBlob = blob.GetBlob("controlHintContexts");
                foreach (KeyValuePair<InputMappingSource, string> pair in InputMappingSourceHelper.Mapping) {
                    var results = new Dictionary<InputAxisCode, Dictionary<string, ControlHintContext>>(InputAxisCodeHelper.EqualityComparer);
                    this._controlHintMappings.Add(pair.Key, results);
                    Blob sourcedControlHintContextsBlob = controlHintContextsBlob.GetBlob(pair.Value);
                    foreach (KeyValuePair<string, BlobEntry> controlHintKeyValuePair in sourcedControlHintContextsBlob.KeyValueIteratable) {
                        var contextsByCode = new Dictionary<string, ControlHintContext>();
                        InputAxisCode code;
                        switch (pair.Key) {
                            case InputMappingSource.Keyboard:
                                code = (InputAxisCode)(ScanCode)Enum.Parse(typeof(ScanCode), controlHintKeyValuePair.Key, true);
                                break;
                            case InputMappingSource.Mouse:
                                code = (InputAxisCode)(MouseAxis)Enum.Parse(typeof(MouseAxis), controlHintKeyValuePair.Key, true);
                                break;
                            case InputMappingSource.Controller:
                                code = (InputAxisCode)(GamePadAxis)Enum.Parse(typeof(GamePadAxis), controlHintKeyValuePair.Key, true);
                                break;
                            default:
                                throw new ArgumentOutOfRangeException();
                        }
                        results.Add(code, contextsByCode);
                        List<BlobEntry> candidates = controlHintKeyValuePair.Value.List();
                        foreach (BlobEntry candidateEntry in candidates) {
                            ControlHintContext context = ControlHintContext.Parse(candidateEntry.Blob());
                            contextsByCode.Add(context.Code, context);
                        }
                    }
                }
                Blob.Deallocate(ref blob);
            }
        }

        /// <summary>
        /// Starts one worker task per .scheme asset, then collects the results in the order the
        /// files were listed, pumping the worker while it waits. Each task wraps any failure with
        /// the file name. A second scheme with an existing code throws.
        /// </summary>
        private static void LoadSchemes(Dictionary<string, ControlScheme> controlSchemes) {
            controlSchemes.Clear();
            IEnumerable<String> schemeFiles = GameContext.AssetBundleManager.FindByExtension(".scheme");

            List<Future<ControlScheme>> futures = new List<Future<ControlScheme>>();
            foreach (string schemeFile in schemeFiles) {
                // A local for each iteration, captured by the delegate, so every task reads its
                // own file name.
                string fileCapture = schemeFile;
                futures.Add(GameContext.Worker.Execute(delegate {
                    try {
                        Blob config = BlobResourceLoader.FetchBlob(GameContext.Resources, fileCapture);
                        ControlScheme scheme = new ControlScheme {
                                Code = config.GetString("code"),
                                MappedLanguages = new HashSet<string>(config.GetStringList("mappedLanguages")),
                                GameLogicalMappings = new Dictionary<GameLogicalButton, List<InputMapping>>(),
                                InterfaceLogicalMappings = new Dictionary<InterfaceLogicalButton, List<InputMapping>>()
                        };
                        ControlBindings.LoadFromBlob(config.GetBlob("mappings"), scheme.GameLogicalMappings, scheme.InterfaceLogicalMappings);
                        Blob.Deallocate(ref config);
                        return scheme;
                    }
                    catch (Exception ex) {
                        throw new Exception("Exception in scheme file: " + fileCapture, ex);
                    }
                }));
            }

            foreach (Future<ControlScheme> future in futures) {
                GameContext.Worker.PumpWhileWaiting(future);
                ControlScheme scheme = future.Result();

                ControlScheme existingScheme;
                if (controlSchemes.TryGetValue(scheme.Code, out existingScheme)) {
                    throw new Exception("Duplicate control scheme with code: " + scheme.Code);
                }

                controlSchemes.Add(scheme.Code, scheme);
            }
        }

        /// <summary>
        /// Parses the stream as JSON into a temporary blob, fills the tables through LoadFromBlob,
        /// then releases the blob.
        /// </summary>
        private static void LoadFromStream(Stream configFile, Dictionary<GameLogicalButton, List<InputMapping>> gameLogicalButtons, Dictionary<InterfaceLogicalButton, List<InputMapping>> interfaceLogicalButtons) {
            Blob map = BlobAllocator.Blob(true);
            map.LoadJsonStream(configFile);
            ControlBindings.LoadFromBlob(map, gameLogicalButtons, interfaceLogicalButtons);
            Blob.Deallocate(ref map);
        }

        /// <summary>
        /// Adds a list for every button in the helper mapping, empty when the config has no entry
        /// for it, so the tables always cover every button. The target tables must not already hold
        /// those keys, since Add throws on duplicates. Mappings are kept in file order.
        /// </summary>
        private static void LoadFromBlob(Blob config, Dictionary<GameLogicalButton, List<InputMapping>> gameLogicalButtons, Dictionary<InterfaceLogicalButton, List<InputMapping>> interfaceLogicalButtons) {
            Blob gameMap = config.GetBlob("gameLogicalButtons");
            foreach (KeyValuePair<GameLogicalButton, string> pair in GameLogicalButtonHelper.Mapping) {
                List<InputMapping> mappingList = new List<InputMapping>();
                gameLogicalButtons.Add(pair.Key, mappingList);

                if (gameMap.Contains(pair.Value)) {
                    List<BlobEntry> mappingListBlob = gameMap.GetList(pair.Value);
                    Color peripheralColor = GameLogicalButtonHelper.PeripheralColor(pair.Key);

                    foreach (BlobEntry mappingBlobEntry in mappingListBlob) {
                        InputMapping mapping = InputMapping.Parse(mappingBlobEntry.Blob());
                        // Transparent stands for "no colour given", so such a mapping takes its
                        // button's peripheral colour.
                        if (mapping.PeripheralColor == Color.Transparent) {
                            mapping.PeripheralColor = peripheralColor;
                        }
                        mappingList.Add(mapping);
                    }
                }
            }

            // The interface section follows the same rules as the gameplay section above.
            Blob interfaceMap = config.GetBlob("interfaceLogicalButtons");
            foreach (KeyValuePair<InterfaceLogicalButton, string> pair in InterfaceLogicalButtonHelper.Mapping) {
                List<InputMapping> mappingList = new List<InputMapping>();
                interfaceLogicalButtons.Add(pair.Key, mappingList);

                if (interfaceMap.Contains(pair.Value)) {
                    List<BlobEntry> mappingListBlob = interfaceMap.GetList(pair.Value);
                    Color peripheralColor = InterfaceLogicalButtonHelper.PeripheralColor(pair.Key);
                    foreach (BlobEntry mappingBlobEntry in mappingListBlob) {
                        InputMapping mapping = InputMapping.Parse(mappingBlobEntry.Blob());
                        if (mapping.PeripheralColor == Color.Transparent) {
                            mapping.PeripheralColor = peripheralColor;
                        }
                        mappingList.Add(mapping);
                    }
                }
            }
        }

        /// <summary>
        /// The custom code wraps the custom tables. The default code, or any code not in
        /// _controlSchemes, writes the default code back into Constants.ControlScheme and wraps the
        /// default tables. Otherwise TryGetValue has already set scheme to the loaded one and that
        /// branch is skipped. The change check compares references, not contents.
        /// </summary>
        private void UpdateControlScheme() {
            ControlScheme scheme;
            if (Constants.ControlScheme == Constants.ControlSchemeCustom) {
                scheme = new ControlScheme {
                    Code = Constants.ControlScheme,
                    GameLogicalMappings = this._customGameLogicalMappings,
                    InterfaceLogicalMappings = this._customInterfaceLogicalMappings
                };
            }
            else if (Constants.ControlScheme == Constants.ControlSchemeDefault || !this._controlSchemes.TryGetValue(Constants.ControlScheme, out scheme)) {
                Constants.ControlScheme = Constants.ControlSchemeDefault;
                scheme = new ControlScheme {
                    Code = Constants.ControlScheme,
                    GameLogicalMappings = this._defaultGameLogicalMappings,
                    InterfaceLogicalMappings = this._defaultInterfaceLogicalMappings
                };
            }

            // See if anything changed before refreshing devices..
            bool changed = this._currentGameLogicalMappings != scheme.GameLogicalMappings
                || this._currentInterfaceLogicalMappings != scheme.InterfaceLogicalMappings;

            this._currentGameLogicalMappings = scheme.GameLogicalMappings;
            this._currentInterfaceLogicalMappings = scheme.InterfaceLogicalMappings;

            // Also rebuilds when either coloured list is empty, as on the first call. If a current
            // table holds no mappings at all, its list stays empty and every call rebuilds.
            if (changed || this.GameLogicalColoredMappings.Count <= 0 || this.InterfaceLogicalColoredMappings.Count <= 0) {
                this.InitialisePeripherals();
            }
        }

        /// <summary>
        /// Flattens both current tables in dictionary enumeration order. Only the gameplay list
        /// goes to the peripherals manager; the interface list is kept for its property.
        /// </summary>
        private void InitialisePeripherals() {
            this.GameLogicalColoredMappings.Clear();
            this.InterfaceLogicalColoredMappings.Clear();
            
            foreach (KeyValuePair<GameLogicalButton, List<InputMapping>> pair in this._currentGameLogicalMappings) {
                foreach (InputMapping mapping in pair.Value) {
                    this.GameLogicalColoredMappings.Add(mapping);
                }
            }
            foreach (KeyValuePair<InterfaceLogicalButton, List<InputMapping>> pair in this._currentInterfaceLogicalMappings) {
                foreach (InputMapping mapping in pair.Value) {
                    this.InterfaceLogicalColoredMappings.Add(mapping);
                }
            }
            ClientContext.PeripheralsManager.SetKeyBindings(this.GameLogicalColoredMappings);
        }

        /// <summary>
        /// Clears the custom tables in place, so their references stay the same, and refills them
        /// with new lists that hold the default entries.
        /// </summary>
        private void CopyFromDefaults() {
            this._customGameLogicalMappings.Clear();
            this._customInterfaceLogicalMappings.Clear();
            { // Copy gameLogicalMappings.
                foreach (KeyValuePair<GameLogicalButton, List<InputMapping>> pair in this._defaultGameLogicalMappings) {
                    List<InputMapping> mappingList = new List<InputMapping>();
                    this._customGameLogicalMappings.Add(pair.Key, mappingList);
                    foreach (InputMapping mapping in pair.Value) {
                        mappingList.Add(mapping);
                    }
                }
            }
            { // Copy interfaceLogicalMappings.
                foreach (KeyValuePair<InterfaceLogicalButton, List<InputMapping>> pair in this._defaultInterfaceLogicalMappings) {
                    List<InputMapping> mappingList = new List<InputMapping>();
                    this._customInterfaceLogicalMappings.Add(pair.Key, mappingList);
                    foreach (InputMapping mapping in pair.Value) {
                        mappingList.Add(mapping);
                    }
                }
            }
        }

        /// <summary>
        /// Does not save; Save must be called to keep the restored bindings on disk.
        /// </summary>
        public void RestoreDefaults() {
            this.CopyFromDefaults();
            this.UpdateControlScheme();
        }

        /// <summary>
        /// Writes only the custom tables, skipping buttons with empty lists; LoadFromBlob recreates
        /// those as empty lists on the next load. Any exception is logged, not rethrown, and the
        /// blob is released either way.
        /// </summary>
        public void Save() {
            Blob blob = BlobAllocator.Blob(true);

            try {
                {
                    Blob gameplayBlob = blob.FetchBlob("gameLogicalButtons");
                    foreach (KeyValuePair<GameLogicalButton, List<InputMapping>> pair in this._customGameLogicalMappings) {
                        if (pair.Value.Count <= 0) {
                            continue;
                        }
                        List<BlobEntry> buttonSaveBlob = gameplayBlob.FetchList(GameLogicalButtonHelper.Mapping[pair.Key]);
                        foreach (InputMapping mapping in pair.Value) {
                            BlobEntry mappingSaveBlob = BlobAllocator.ListEntry();
                            mapping.ToBlob(mappingSaveBlob.Blob());
                            buttonSaveBlob.Add(mappingSaveBlob);
                        }
                    }
                }

                {
                    Blob uiDeviceMapBlob = blob.FetchBlob("interfaceLogicalButtons");
                    foreach (KeyValuePair<InterfaceLogicalButton, List<InputMapping>> pair in this._customInterfaceLogicalMappings) {
                        if (pair.Value.Count <= 0) {
                            continue;
                        }
                        List<BlobEntry> buttonSaveBlob = uiDeviceMapBlob.FetchList(InterfaceLogicalButtonHelper.Mapping[pair.Key]);
                        foreach (InputMapping mapping in pair.Value) {
                            BlobEntry mappingSaveBlob = BlobAllocator.ListEntry();
                            mapping.ToBlob(mappingSaveBlob.Blob());
                            buttonSaveBlob.Add(mappingSaveBlob);
                        }
                    }
                }

                using (MemoryStream memoryStream = new MemoryStream()) {
                    blob.SaveJsonStream(memoryStream);
                    // Rewinds the stream so the writer reads the JSON from its start.
                    memoryStream.Seek(0, SeekOrigin.Begin);
                    AtomicFile.WriteStream(this._controlBindingsPath, memoryStream);
                }
            }
            catch (Exception exception) {
                Logger.LogException(exception);
            }
            Blob.Deallocate(ref blob);
        }

        /// <summary>
        /// True unless IsSourceLocked reports the input as locked for this button type.
        /// </summary>
        public bool IsMappingAllowed(InputMappingType logicalType, InputMapping mapping) {
            return !IsSourceLocked(mapping.Source, mapping.GetInputCode(), logicalType);
        }

        /// <summary>
        /// Replace only: the three-argument overload throws unless the button already has an entry
        /// with the same input code.
        /// </summary>
        public void UpdateGameLogicalMapping(GameLogicalButton button, InputMapping update) {
            UpdateLogicalMapping(this._currentGameLogicalMappings, button, update);
        }

        public void UpdateInterfaceLogicalMapping(InterfaceLogicalButton button, InputMapping update) {
            UpdateLogicalMapping(this._currentInterfaceLogicalMappings, button, update);
        }

        /// <summary>
        /// Goes through the four-argument overload with explicit removal off. An identical mapping
        /// on another button is dropped first; then a same-code entry on this button is
        /// overwritten, or the mapping is appended.
        /// </summary>
        public void AddGameLogicalMapping(GameLogicalButton button, InputMapping add) {
            UpdateLogicalMapping(this._currentGameLogicalMappings, button, add, false);
        }

        public void AddInterfaceLogicalMapping(InterfaceLogicalButton button, InputMapping add) {
            UpdateLogicalMapping(this._currentInterfaceLogicalMappings, button, add, false);
        }

        /// <summary>
        /// Adds the new mapping first, then removes the old one with explicit removal on, which
        /// throws if the old one cannot be found.
        /// </summary>
        public void ReplaceGameLogicalMapping(GameLogicalButton button, InputMapping add, InputMapping oldMapping) {
            UpdateLogicalMapping(this._currentGameLogicalMappings, button, add, false);
            RemoveLogicalMapping(this._currentGameLogicalMappings, button, oldMapping, true);
        }

        public void ReplaceInterfaceLogicalMapping(InterfaceLogicalButton button, InputMapping add, InputMapping oldMapping) {
            // The interface click axis cannot be replaced away.
            if (oldMapping.Source == InputMappingSource.Mouse && ControlBindings.UnMappableInterfaceMouseAxis.Contains(oldMapping.MouseAxis))
                throw new Exception("Cannot replace interface button mapping for: " + oldMapping.MouseAxis);
            UpdateLogicalMapping(this._currentInterfaceLogicalMappings, button, add, false);
            RemoveLogicalMapping(this._currentInterfaceLogicalMappings, button, oldMapping, true);
        }

        /// <summary>
        /// With explicit removal on, the entry with the same input code is deleted from this button
        /// before anything is added. If no such entry exists, the call throws.
        /// </summary>
        public void RemoveGameLogicalMapping(GameLogicalButton button, InputMapping change) {
            UpdateLogicalMapping(this._currentGameLogicalMappings, button, change, true);
        }

        public void RemoveInterfaceLogicalMapping(InterfaceLogicalButton button, InputMapping change) {
            if (change.Source == InputMappingSource.Mouse && ControlBindings.UnMappableInterfaceMouseAxis.Contains(change.MouseAxis))
                throw new Exception("Cannot remove interface button mapping for: " + change.MouseAxis);
            UpdateLogicalMapping(this._currentInterfaceLogicalMappings, button, change, true);
        }

        /// <summary>
        /// Rejects locked scan codes and gameplay pad axes in either table, and throws when the
        /// button is missing. It then overwrites the first entry with the same input code, and
        /// throws naming the input when none exists.
        /// </summary>
        private static void UpdateLogicalMapping<T>(Dictionary<T, List<InputMapping>> inputMappings, T changeButton, InputMapping change) {
            if (change.Source == InputMappingSource.Keyboard && ControlBindings.UnMappableScanCodes.Contains(change.KeyboardScanCode) || change.Source == InputMappingSource.Controller && ControlBindings.UnMappableGamePadAxes.Contains(change.GamePadAxis)) {
                throw new Exception("Cannot change fixed button mapping for: " + change.KeyboardScanCode);
            }

            List<InputMapping> mappingList;
            if (!inputMappings.TryGetValue(changeButton, out mappingList)) {
                throw new Exception("Mapping button does not exist: " + changeButton);
            }
            for (int i = 0; i < mappingList.Count; i++) {
                if (!mappingList[i].SameInputCode(change)) {
                    continue;
                }
                mappingList[i] = change;
                return;
            }
            switch (change.Source) {
                case InputMappingSource.Keyboard:
                    throw new Exception("Input mapping does not exist: " + change.KeyboardScanCode);
                case InputMappingSource.Controller:
                    throw new Exception("Input mapping does not exist: " + change.GamePadAxis);
                case InputMappingSource.Mouse:
                    throw new Exception("Input mapping does not exist: " + change.MouseAxis);
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// First calls RemoveLogicalMapping. When that removes the entry explicitly it returns;
        /// otherwise the first same-code entry on this button is overwritten, or the change is
        /// appended.
        /// </summary>
        private static void UpdateLogicalMapping<T>(Dictionary<T, List<InputMapping>> inputMappings, T changeButton, InputMapping change, bool explicitRemoval) {
            if (change.Source == InputMappingSource.Keyboard && ControlBindings.UnMappableScanCodes.Contains(change.KeyboardScanCode) || change.Source == InputMappingSource.Controller && ControlBindings.UnMappableGamePadAxes.Contains(change.GamePadAxis)) {
                throw new Exception("Cannot change button mapping for: " + change.KeyboardScanCode);
            }

            List<InputMapping> mappingList;
            if (!inputMappings.TryGetValue(changeButton, out mappingList)) {
                throw new Exception("Mapping button does not exist: " + changeButton);
            }

            if (RemoveLogicalMapping(inputMappings, changeButton, change, explicitRemoval)) {
                return;
            }

            for (int i = 0; i < mappingList.Count; i++) {
                if (!mappingList[i].SameInputCode(change)) {
                    continue;
                }
                mappingList[i] = change;
                return;
            }

            mappingList.Add(change);
        }

        /// <summary>
        /// Scans every button's list for entries with the same input code. On other buttons, an
        /// entry is removed only when Same also matches, so a differing mapping of the same input
        /// stays and the input stays bound there too. On the target button the entry is removed,
        /// returning true, only when explicitRemoval is set; otherwise it is left for the caller to
        /// overwrite.
        /// </summary>
        private static bool RemoveLogicalMapping<T>(Dictionary<T, List<InputMapping>> inputMappings, T changeButton, InputMapping change, bool explicitRemoval) {
            foreach (KeyValuePair<T, List<InputMapping>> pair in inputMappings) {
                List<InputMapping> mappings = pair.Value;
                for (int i = 0; i < mappings.Count; i++) {
                    if (!mappings[i].SameInputCode(change)) {
                        continue;
                    }

                    // Uses the type's default equality, not the table's comparer.
                    bool bySameKey = EqualityComparer<T>.Default.Equals(changeButton, pair.Key);
                    if (!bySameKey && !mappings[i].Same(change)) {
                        continue;
                    }

                    if (!bySameKey) {
                        mappings.RemoveAt(i);
                    }
                    else if (explicitRemoval) {
                        mappings.RemoveAt(i);
                        return true;
                    }
                }
            }

            // Reached only when the target button held no entry with the input code. Identical
            // mappings may already have been removed from other buttons by then.
            if (explicitRemoval) {
                throw new Exception("Mapping for " + changeButton + " could not be found for removal.");
            }
            return false;
        }
    }
}
