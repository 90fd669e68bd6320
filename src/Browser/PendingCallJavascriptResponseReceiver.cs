/*
 * Tracks the response to one pending JavaScript call. Reset marks the receiver ready and clears
 * the result, and Start marks a call as in flight. Receive stores the value and marks the call
 * completed, ignoring its bool flag. The dummy receiver discards every response.
 */
using CefSharp;

namespace Dornenor.Browser
{
    class PendingCallJavascriptResponseReceiver : JavascriptResponseReceiver
    {
        public bool IsCompleted;
        public bool IsReady;
        public object Result;

        public PendingCallJavascriptResponseReceiver()
        {
            Reset();
        }

        public void Reset()
        {
            IsCompleted = false;
            IsReady = true;
            Result = null;
        }

        public void Start()
        {
            IsReady = false;
        }

        public override void Receive(bool list, object value)
        {
            IsReady = false;
            IsCompleted = true;
            Result = value;
        }
    }

    class DummyJavascriptResponseReceiver : JavascriptResponseReceiver
    {
        public override void Receive(bool succes, object value)
        {
        }
    }
}
