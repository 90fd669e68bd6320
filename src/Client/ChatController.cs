/*
 * Connects the client's chat box in a web overlay to the server connection. Overlay callbacks
 * bound in the constructor set the open, active and history flags and queue each typed line.
 * SendCommandPackets drains that queue into console-message packets. Server responses and entity
 * speech are formatted here and pushed back into the overlay. Refresh and CleanupOldSession reset
 * the flags between uses, and Refresh reopens the input in its previous mode if it was open.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Data;
using Dornenor.Rendering;
using Dornenor.Translation;

namespace Dornenor.Client
{
    public sealed class ChatController
    {
        /// <summary>
        /// Set by Show before the overlay confirms anything; Show and Hide return early on it, so
        /// repeated calls send the overlay only one show or hide.
        /// </summary>
        private bool _open;
        private bool _historyOpen;
        /// <summary>
        /// Set only when the overlay reports the input shown; OnHide ignores hide notices until
        /// then.
        /// </summary>
        private bool _active;
        private bool _commandsMode;
        /// <summary>
        /// Lines typed in the overlay wait here until SendCommandPackets runs, leaving in the order
        /// they were entered.
        /// </summary>
        private readonly Queue<string> _pendingLines = new Queue<string>();

        public ChatController()
        {
            // The constructor binds at once, so ClientContext.WebOverlayRenderer must already be
            // available.
            this.Bind();
        }

        public bool IsOpen()
        {
            return this._open;
        }

        public bool CaptureInput()
        {
            // Hide clears _open but leaves _active set, so keys stay captured until the overlay
            // reports the input hidden.
            return this._open || this._active;
        }

        private void Bind()
        {
            WebOverlayRenderer overlay = ClientContext.WebOverlayRenderer;
            overlay.Bind("chatInput", new Action<string>(OnInput));
            overlay.Bind("onChatShow", new Action<string>(OnShow));
            overlay.Bind("onChatHide", new Action<string>(OnHide));
            overlay.Bind("onHistoryShow", new Action<string>(OnShowHistory));
        }

        public void Show(bool commandsMode)
        {
            if (this._open)
                return;
            this._commandsMode = commandsMode;
            ClientContext.OverlayController.Options.EagerlySendOptions(true);
            WebOverlayRenderer overlay = ClientContext.WebOverlayRenderer;
            this._open = true;
            // The options travel as the blob's string form, and the blob is released once that
            // string exists.
            Blob blob = BlobAllocator.Blob(true);
            blob.SetBool("commandsMode", this._commandsMode);
            blob.SetString("commandsToken", Constants.ConsoleCommandToken);
            overlay.Call("showChatInput", blob.ToString(), null, null, null, null, null);
            Blob.Deallocate(ref blob);
        }

        private void OnInput(string input)
        {
            // Empty submissions are dropped, so no empty console packet is sent.
            if (input.Length <= 0)
                return;
            this._pendingLines.Enqueue(input);
        }

        private void OnShow(string arg)
        {
            this._active = true;
        }

        private void OnHide(string arg)
        {
            if (!this._active)
                return;
            this._open = false;
            this._active = false;
        }

        public void ReceiveConsoleResponse(Blob blob)
        {
            WebOverlayRenderer overlay = ClientContext.WebOverlayRenderer;
            Blob responseParams = blob.GetBlob("responseParams");
            // Params are read by index keys "0", "1" and so on, up to "count", which defaults to 0
            // when absent; an unknown type throws and aborts the whole response.
            object[] responseArgs = new object[responseParams.GetLong("count", 0L)];
            for (int index = 0; index < responseArgs.Length; ++index)
            {
                Blob b = responseParams.GetBlob(IntegerStrings.ToString(index));
                switch (b.GetString("type"))
                {
                    case "string":
                        responseArgs[index] = b.GetString("param");
                        break;
                    case "int":
                        responseArgs[index] = int.Parse(b.GetString("param"));
                        break;
                    case "float":
                        responseArgs[index] = float.Parse(b.GetString("param"));
                        break;
                    case "double":
                        responseArgs[index] = double.Parse(b.GetString("param"));
                        break;
                    default:
                        throw new Exception("Unexpected type: " + b.GetString("type"));
                }
            }
            string responseKey = blob.GetString("response");
            // Params are parsed before this check, so a bad param throws even when no message
            // would be shown.
            if (responseKey.IsNullOrEmpty())
                return;
            string arg;
            // Every argument is itself a translation key here, and foreach casts each one to
            // string.
            if (responseKey.Equals("commands.help.success"))
            {
                LanguageDatabase languageDatabase = ClientContext.LanguageDatabase;
                StringBuilder stringBuilder = new StringBuilder();
                stringBuilder.Append((languageDatabase.GetTranslationString(responseKey) ))
                    .Append("\\r\\n");
                foreach (string key in responseArgs)
                    stringBuilder.Append((languageDatabase.GetTranslationString(key) ))
                        .Append("\\r\\n");
                arg = stringBuilder.ToString();
            }
            else if (responseKey.Equals("commands.playExpression.list"))
            {
                LanguageDatabase languageDatabase = ClientContext.LanguageDatabase;
                StringBuilder stringBuilder = new StringBuilder();
                stringBuilder.Append((languageDatabase.GetTranslationString(responseKey) ))
                    .Append("\\r\\n");
                // Expression names are appended as-is, without translation.
                foreach (string expressionName in responseArgs)
                    stringBuilder.Append(expressionName).Append("\\r\\n");
                arg = stringBuilder.ToString();
            }
            else
                arg = responseArgs.Length == 0 ? ClientContext.LanguageDatabase.GetTranslationString(responseKey) : string.Format((ClientContext.LanguageDatabase.GetTranslationString(responseKey) ), responseArgs);
            overlay.Call("addServerMessage", arg, null, null, null, null, null);
        }

        public void SendCommandPackets(Timestep timestep, DataConnection connection)
        {
            while (this._pendingLines.Count > 0)
            {
                Blob blob = BlobAllocator.Blob(true);
                blob.SetString("message", this._pendingLines.Dequeue());
                connection.Write(Allocator.DataPacketAllocator.Allocate().Initialize(DataPacketKind.ConsoleMessage, blob, (Blob) null, true));
                Blob.Deallocate(ref blob);
            }
        }

        public void ReceiveEntitySay(Blob blob, bool suppressOpen)
        {
            WebOverlayRenderer overlay = ClientContext.WebOverlayRenderer;
            // bool.ToString sends "True" or "False" to the overlay, while ConsoleSay sends
            // lowercase "false".
            overlay.Call("addServerHistory", blob.GetString("nick"), blob.GetString("message"), suppressOpen.ToString(), null, null, null);
            Console.WriteLine("<" + blob.GetString("nick") + ">" + blob.GetString("message"));
        }

        public void Refresh()
        {
            bool wasOpen = this._open;
            // Reset clears _open so that Show does not return early, and it leaves _commandsMode
            // alone, so the input reopens in the same mode.
            this.Reset();
            if (!wasOpen)
                return;
            this.Show(this._commandsMode);
        }

        public void ClearHistory()
        {
            WebOverlayRenderer overlay = ClientContext.WebOverlayRenderer;
            // Only the overlay's history is cleared; no flag here tracks its content.
            overlay.Call("clearServerHistory", null, null, null, null, null, null);
        }

        public void Reset()
        {
            this._open = false;
            this._historyOpen = false;
            this._active = false;
        }

        public void Hide()
        {
            if (!this._open)
                return;
            this._open = false;
            WebOverlayRenderer overlay = ClientContext.WebOverlayRenderer;
            overlay.Call("hideChatInput", null, null, null, null, null, null);
        }

        public void HideHistory()
        {
            if (!this._historyOpen)
                return;
            this._historyOpen = false;
            WebOverlayRenderer overlay = ClientContext.WebOverlayRenderer;
            // Both the history and its background are hidden together.
            overlay.Call("hideHistory", null, null, null, null, null, null);
            overlay.Call("hideBG", null, null, null, null, null, null);
        }

        private void OnShowHistory(string arg)
        {
            // Set only by the overlay callback, so HideHistory acts only after the overlay has
            // reported the history shown.
            this._historyOpen = true;
        }

        public void ConsoleSay(string message)
        {
            WebOverlayRenderer overlay = ClientContext.WebOverlayRenderer;
            // The empty nick marks a line that came from the local console rather than an entity.
            overlay.Call("addServerHistory", "", message, "false", null, null, null);
            Console.WriteLine("<> " + message);
        }

        public void CleanupOldSession()
        {
            // Hide has to run before Reset, since Reset clears _open and Hide would then skip the
            // overlay call.
            if (this._open)
                this.Hide();
            this.Reset();
            // Lines not yet sent from the old session are discarded rather than carried over, and
            // the mode falls back to plain chat.
            if (this._pendingLines.Count > 0)
                this._pendingLines.Clear();
            this._commandsMode = false;
        }
    }
}
