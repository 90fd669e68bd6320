/*
 * Bridges the game to one IRC channel over a TCP connection. IrcConnector runs a worker thread
 * that connects, registers a nick, answers pings, joins the channel and moves lines between two
 * queues. SendMessage feeds outgoing channel messages, and channel messages from other users come
 * back through ReceiveMessage as "user text". LineBasedSocketPump owns the socket with its own
 * reader and writer threads, splitting incoming bytes into CRLF lines and batching outgoing ones.
 * A socket error marks the pump failed, and the worker then drops it and reconnects. SendLimiter
 * caps how many channel messages the worker sends per time window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Irc {
    /// <summary>
    /// Fixed-window counter. Check allows the first limitCycles calls in each window of
    /// limitMilliseconds and refuses the rest. The window restarts on the first Check after it has
    /// expired, not on a timer.
    /// </summary>
    internal sealed class SendLimiter {
        private readonly int _limitCycles;
        private readonly int _limitMilliseconds;

        private int _cycles;

        private readonly Stopwatch _stopwatch = new Stopwatch();

        public SendLimiter(int limitMilliseconds, int limitCycles) {
            _limitMilliseconds = limitMilliseconds;
            _limitCycles = limitCycles;
            _stopwatch.Restart();
            _cycles = 0;
        }

        public bool Check() {
            if (_stopwatch.ElapsedMilliseconds >= _limitMilliseconds) {
                _stopwatch.Restart();
                _cycles = 0;
            }

            // The count also grows on refused calls. With 20000 ms and 10 cycles, calls 1 to 10 in
            // a window return true, and the 11th returns false until 20 s have passed.
            return _cycles++ < _limitCycles;
        }
    }

    internal sealed class IrcConnector : IDisposable {
        private readonly ManualResetEvent _sendEvent = new ManualResetEvent(false);
        private readonly ManualResetEvent _receiveEvent = new ManualResetEvent(false);

        private Thread _thread;
        private readonly string _server;
        private readonly int _port;
        private readonly string _channel;
        private readonly string _username;

        private readonly Queue<string> _sendQueue = new Queue<string>();
        private readonly Queue<string> _receiveQueue = new Queue<string>();

        /// <summary>
        /// _stop, both queues and _limiting are shared between the worker thread and callers, and
        /// are read or written under lock(this).
        /// </summary>
        private bool _stop = false;
        private bool _limiting = false;

        private readonly Stopwatch _pingStopwatch = new Stopwatch();
        private readonly Stopwatch _joinStopwatch = new Stopwatch();

        /// <summary>
        /// At most 10 channel messages per 20 seconds.
        /// </summary>
        private readonly SendLimiter _sendLimiter = new SendLimiter(20000, 10);

        public IrcConnector(string server, int port, string username, string channel) {
            _server = server;
            _port = port;
            _username = username;
            _channel = channel;

            _thread = new Thread(Worker);
            // In offline mode the thread is created but never started, so queued messages are
            // never sent.
            if (!Constants.OfflineMode) {
                _thread.Start();
            }

            // Set up front so the worker's first wait on it returns at once instead of waiting out
            // its timeout.
            _sendEvent.Set();
            _pingStopwatch.Restart();
            _joinStopwatch.Restart();
        }

        /// <summary>
        /// Sets _stop under the lock, then wakes both events so a thread blocked on them can see it
        /// before ThreadHelper.Dispose is called on the worker.
        /// </summary>
        public void Dispose() {
            lock (this) {
                _stop = true;
            }

            _sendEvent.Set();
            _receiveEvent.Set();
            ThreadHelper.Dispose(ref _thread);
            _receiveEvent.Dispose();
            _sendEvent.Dispose();
        }

        [AllowArrayCovariance]
        private void Worker() {
            try {
                while (true) {
                    lock (this) {
                        if (_stop) {
                            break;
                        }
                    }

                    // Waits 10 s before every connection attempt, including the first one and each
                    // reconnect after a failure.
                    Thread.Sleep(10000);

                    TcpClient connection;
                    try {
                        connection = new TcpClient(this._server, this._port);
                    } catch (SocketException e) {
                        // An unreachable server or a failed name lookup is tried again on the
                        // next pass.
                        Logger.LogException(e);
                        continue;
                    }

                    using (var client = connection) {
                        using (var socket = new LineBasedSocketPump(client.Client)) {
                            // Registration lines are queued before any server reply. The JOIN
                            // comes later, when a 221 reply arrives or the join timer fires.
                            socket.Write("NICK " + this._username);
                            socket.Write("USER " + this._username + " 0 * :Dornenor game irc bridge");

                            var waitHandles = new WaitHandle[] { _sendEvent, socket.Event() };

                            while (true) {
                                // Wakes on a queued outgoing message, on an incoming line or
                                // failure from the pump, or after 5 s so the ping and join timers
                                // still get checked.
                                WaitHandle.WaitAny(waitHandles, 5000);

                                lock (this) {
                                    if (_stop) {
                                        break;
                                    }
                                }

                                Exception failure;
                                if (socket.IsFailed(out failure)) {
                                    Logger.LogException(failure);

                                    // Pauses up to 15 s in one-second steps before reconnecting,
                                    // leaving early on _stop. This break leaves only the for loop;
                                    // the break after it ends the connection.
                                    for (var i = 0; i < 15; i++) {
                                        lock (this) {
                                            if (_stop) {
                                                break;
                                            }
                                        }

                                        Thread.Sleep(1000);
                                    }

                                    break;
                                }

                                // Each pass handles at most one received line and one queued
                                // message. The loop repeats until a pass does neither, then goes
                                // back to waiting.
                                while (true) {
                                    string message;
                                    var activity = false;

                                    if (socket.Read(out message)) {
                                        activity = true;

                                        var noLog = false;

                                        // Server pings are answered with the same token and not
                                        // logged.
                                        if (message.StartsWith("PING ")) {
                                            socket.Write("PONG " + message.Substring(5));
                                            noLog = true;
                                        }

                                        if (message.Contains(" PONG ")) {
                                            // Only a line whose second word is PONG counts as a
                                            // pong reply, so a chat message that merely contains
                                            // the word is still handled as usual.
                                            var parts = message.Split(new[] { ' ' }, 3);
                                            if (parts.Length >= 2 && parts[1] == "PONG") {
                                                noLog = true;
                                            }
                                        }

                                        if (message.Contains(" PRIVMSG ")) {
                                            // Example: ":nick!user@host PRIVMSG #chan :hello
                                            // there" splits into four parts, with the text kept
                                            // whole in the last. If #chan equals _channel, "nick
                                            // hello there" is queued; messages to other targets
                                            // are not queued.
                                            var parts = message.Split(new[] { ' ' }, 4);

                                            if (parts.Length == 4 && parts[1] == "PRIVMSG" && parts[2] == this._channel) {
                                                noLog = true;
                                                lock (this) {
                                                    var user = parts[0].Split(new[] { '!' }, 2)[0];
                                                    if (user.StartsWith(":")) user = user.Substring(1);

                                                    var msg = parts[3];
                                                    if (msg.StartsWith(":")) msg = msg.Substring(1);

                                                    this._receiveQueue.Enqueue(user + " " + msg);
                                                }

                                                this._receiveEvent.Set();
                                            }
                                        }

                                        var numeric = message.Split(new[] { ' ' }, 4);
                                        // A 221 reply from the server triggers the channel join.
                                        if (numeric.Length == 4 && numeric[1] == "221") {
                                            socket.Write("JOIN " + this._channel);
                                        }

                                        if (!noLog) Logger.WriteLine("irc< " + message);
                                    }

                                    lock (this) {
                                        if (_sendQueue.Count == 0) {
                                            // The reset happens under the same lock that
                                            // SendMessage enqueues under, and SendMessage sets the
                                            // event after enqueueing. A message added between the
                                            // check and the reset therefore cannot leave the event
                                            // cleared.
                                            _sendEvent.Reset();
                                        } else {
                                            message = _sendQueue.Dequeue();

                                            // When the limiter refuses, this message and
                                            // everything still queued are dropped, and a single
                                            // marker line goes to the channel. _limiting stops the
                                            // marker from repeating until a send is allowed again.
                                            if (_sendLimiter.Check()) {
                                                try {
                                                    socket.Write("PRIVMSG " + this._channel + " :" + message);
                                                } catch (Exception e) {
                                                    // The channel prefix can push a message that
                                                    // SendMessage accepted past the line limit;
                                                    // that message alone is dropped.
                                                    Logger.LogException(e);
                                                }
                                                _limiting = false;
                                            } else {
                                                if (_sendQueue.Count > 0) _sendQueue.Clear();

                                                if (!_limiting) {
                                                    socket.Write("PRIVMSG " + this._channel + " :#<EF>");
                                                    _limiting = true;
                                                }
                                            }

                                            activity = true;
                                        }
                                    }

                                    // Once 50 s have passed since the last PING, an idle pass
                                    // sends one, so the connection carries traffic within the
                                    // socket's 60 s receive timeout.
                                    if (!activity && _pingStopwatch.ElapsedMilliseconds >= 50000) {
                                        socket.Write("PING :TIMEOUTCHECK");
                                        _pingStopwatch.Restart();
                                    }

                                    // Every 5 minutes an idle pass repeats the JOIN, whether or
                                    // not the channel is already joined.
                                    if (!activity && _joinStopwatch.ElapsedMilliseconds >= 300000) {
                                        socket.Write("JOIN " + this._channel);
                                        _joinStopwatch.Restart();
                                    }

                                    //Skip to mainloop
                                    if (!activity) {
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            } catch (Exception e) {
                // An exception escaping the loops ends the worker with no restart.
                Logger.LogCriticalException("Dornenor.Irc.IrcConnector.Worker exited with exception", e);
            }
        }

        /// <summary>
        /// Checks run before queueing and throw to the caller. The UTF-8 form must be 1 to 509
        /// bytes, with no byte below 32 other than tab, so CR and LF cannot split one message into
        /// several IRC lines.
        /// </summary>
        public void SendMessage(string message) {
            var bytes = Encoding.UTF8.GetBytes(message);

            if (bytes.Length == 0 ) throw new Exception("Message too short");
            if (bytes.Length >= 510) throw new Exception("Message too long");

            for (var i = 0; i < bytes.Length; i++) {
                if (bytes[i] < 32 && bytes[i] != 9) throw new Exception("Control codes not allowed.");
            }

            lock (this) {
                this._sendQueue.Enqueue(message);
            }

            _sendEvent.Set();
        }

        /// <summary>
        /// Returns queued channel messages as "user text", oldest first. When none are queued it
        /// returns false with null and resets the receive event.
        /// </summary>
        public bool ReceiveMessage(out string message) {
            lock (this) {
                if (_receiveQueue.Count == 0) {
                    _receiveEvent.Reset();
                    message = null;
                    return false;
                }

                message = _receiveQueue.Dequeue();
                return true;
            }
        }
    }
    /// <summary>
    /// Uses two threads per socket: Reader fills _receiveQueue with CRLF-terminated lines and sets
    /// _event, and Writer drains _sendQueue. The first error in either thread marks the pump failed
    /// and stops both.
    /// </summary>
    internal sealed class LineBasedSocketPump : IDisposable {
        private static readonly byte[] CrlfBytes = new byte[] { 13, 10 };

        private readonly Socket _socket;
        private readonly ManualResetEvent _writeEvent = new ManualResetEvent(false);
        private readonly ManualResetEvent _event = new ManualResetEvent(false);

        private Thread _reader;
        private Thread _writer;
        private readonly Queue<string> _sendQueue = new Queue<string>();
        private readonly Queue<string> _receiveQueue = new Queue<string>();

        private bool _isFailed = false;
        private Exception _failure = null;

        public LineBasedSocketPump(Socket socket) {
            _socket = socket;
            // Linger on with a zero timeout makes Close abort the connection at once instead of
            // draining it. Receive times out after 60 s without data, which fails the pump.
            _socket.LingerState = new LingerOption(true, 0);
            _socket.NoDelay = true;
            _socket.ReceiveTimeout = 60000;
            _socket.SendTimeout = 20000;
            SetupTcpKeepalive();

            _reader = new Thread(Reader);
            _writer = new Thread(Writer);
            _reader.Start();
            _writer.Start();
        }

        public void Dispose() {
            lock (this) {
                _isFailed = true;
            }

            // Setting the events before closing wakes the writer, which then sees _isFailed and
            // leaves.
            if (_event != null) _event.Set();

            if (_writeEvent != null) _writeEvent.Set();

            //This will cause Reader() to exit by exception in most cases
            if (_socket != null) _socket.Close();

            ThreadHelper.Dispose(ref _reader);
            ThreadHelper.Dispose(ref _writer);

            if (_writeEvent != null) _writeEvent.Dispose();

            if (_event != null) _event.Dispose();
        }

        public bool Read(out string line) {
            lock (this) {
                if (this._receiveQueue.Count == 0) {
                    this._event.Reset();

                    line = null;
                    return false;
                }

                line = this._receiveQueue.Dequeue();
                return true;
            }
        }

        public void Write(string line) {
            var bytes = Encoding.UTF8.GetBytes(line);
            if (bytes.Length == 0) throw new Exception("Message too short");
            if (bytes.Length >= 510) throw new Exception("Message too long");
            for (var i = 0; i < bytes.Length; i++) {
                if (bytes[i] < 32 && bytes[i] != 9)
                    throw new Exception("Control codes not allowed.");
            }


            //Critical section begin
            lock (this) {
                this._sendQueue.Enqueue(line);
            }

            _writeEvent.Set();
            //Critical section end
        }

        /// <summary>
        /// reason can be null while failed, as after Dispose or when a thread ended without an
        /// exception.
        /// </summary>
        public bool IsFailed(out Exception reason) {
            //Critical section begin
            lock (this) {
                reason = _failure;
                return _isFailed;
            }
            //Critical section end
        }

        /// <summary>
        /// Set when a line is queued or the pump fails; Read resets it once the queue is empty.
        /// </summary>
        public ManualResetEvent Event() {
            return _event;
        }

        private void Fail(Exception reason) {
            //Critical section begin
            lock (this) {
                _isFailed = true;
                // Only the first non-null reason is kept. Reader and Writer both call Fail(null)
                // in their finally blocks, which marks failure without replacing an exception
                // already recorded.
                if (_failure == null) _failure = reason;
            }
            //Critical section end

            _event.Set();
        }

        private void Reader() {
            try {
                var buffer = new byte[65536];
                var lineStart = 0;
                var bufferEnd = 0;

                try {
                    while (true) {
                        //Critical section start
                        lock (this) {
                            if (_isFailed) {
                                break;
                            }
                        }
                        //Critical section end

                        //Poll for data
                        var i = this._socket.Receive(buffer, bufferEnd, buffer.Length - bufferEnd, SocketFlags.Peek);

                        //Block on empty reads
                        if (i == 0) i = 1;

                        // The peek above learns how many bytes are waiting, up to the free buffer
                        // space, so this receive takes that many. When the peek returns 0, a
                        // one-byte receive is requested instead.
                        i = _socket.Receive(buffer, bufferEnd, i, SocketFlags.None);

                        //A closed connection reads 0 bytes; resets cause exception on regular receive()
                        if (i <= 0) throw new Exception();

                        var testBegin = bufferEnd;
                        var testEnd = bufferEnd + i;
                        // Scanning starts one byte before the new data so that a CR at the end of
                        // the last read pairs with an LF at the start of this one. Example:
                        // bufferEnd 10 with a CR at index 9 and new data starting with LF gives
                        // testBegin 9, and the line ends at 9.
                        if (testBegin > 0) testBegin--;

                        //Examine buffer
                        for (var j = testBegin; j < testEnd - 1; j++) {
                            if (buffer[j] == 13 && buffer[j + 1] == 10) {
                                //Found CR+LF

                                var lineLength = j - lineStart;

                                // The line excludes the CRLF; lineStart then moves past both bytes
                                // to the start of the next line.
                                var line = Encoding.UTF8.GetString(buffer, lineStart, lineLength);

                                //Critical section begin
                                lock (this) {
                                    this._receiveQueue.Enqueue(line);
                                }

                                this._event.Set();
                                //Critical section end

                                //Adjust counters for CRLF sequence
                                lineStart += lineLength + 2;
                            }
                        }

                        //Mark data as available
                        bufferEnd += i;

                        //Fully consumed buffer, no partial data remaining
                        if (bufferEnd == lineStart) {
                            lineStart = 0;
                            bufferEnd = 0;
                        }

                        //Still have data and unused buffer space
                        if (lineStart > 0) {
                            // A partial line is moved to the front of the buffer so new data is
                            // appended after it. Example: bufferEnd 30 and lineStart 20 copy 10
                            // bytes to index 0 and leave bufferEnd at 10.
                            Array.Copy(buffer, lineStart, buffer, 0, bufferEnd - lineStart);
                            bufferEnd -= lineStart;
                            lineStart = 0;
                        }
                    }
                } catch (Exception e) {
                    Fail(e);
                } finally {
                    // Runs on every exit, including the break on _isFailed, so the pump is marked
                    // failed and _event is set once the reader stops.
                    Fail(null);
                }
            } catch (Exception e) {
                Logger.LogCriticalException("Dornenor.Irc.LineBasedSocketPump.Reader exited with exception", e);
            }
        }

        private void Writer() {
            try {
                var buffer = new byte[65536];

                try {
                    while (true) {
                        // Blocks until Write or Dispose sets the event.
                        _writeEvent.WaitOne();

                        lock (this) {
                            if (_isFailed) {
                                break;
                            }
                        }

                        var writeEnd = 0;

                        while (true) {
                            string line;

                            lock (this) {
                                if (_isFailed) {
                                    break;
                                }

                                if (this._sendQueue.Count == 0) {
                                    // The reset happens under the lock that Write enqueues under,
                                    // and Write sets the event after enqueueing, so no queued line
                                    // is left without a wake-up.
                                    _writeEvent.Reset();
                                    break;
                                }

                                line = this._sendQueue.Dequeue();
                            }

                            var lineByteCount = Encoding.UTF8.GetByteCount(line);

                            // Lines are packed with their CRLF into one 64 KiB buffer. If the next
                            // line would not fit, the buffered bytes are sent first. A line that
                            // still does not fit is sent on its own, followed by a separate CRLF
                            // send.
                            if (lineByteCount + 2 + writeEnd > buffer.Length) {
                                if (writeEnd > 0) {
                                    _socket.Send(buffer, 0, writeEnd, SocketFlags.None);
                                    writeEnd = 0;
                                }

                                //Still didn't fit, big chunk revert to unbuffered mode
                                if (lineByteCount + 2 + writeEnd > buffer.Length) {
                                    var bytes = Encoding.UTF8.GetBytes(line);
                                    _socket.Send(bytes);
                                    _socket.Send(CrlfBytes);
                                    continue;
                                }
                            }

                            // lineByteCount was measured for the same string, so writeEnd lands
                            // right after the encoded bytes, and the check above has left room for
                            // CR and LF.
                            Encoding.UTF8.GetBytes(line, 0, line.Length, buffer, writeEnd);
                            writeEnd += lineByteCount;
                            buffer[writeEnd++] = 13;
                            buffer[writeEnd++] = 10;
                        }

                        // Flushes whatever was batched once the queue is empty, then waits for the
                        // next signal.
                        if (writeEnd > 0) {
                            _socket.Send(buffer, 0, writeEnd, SocketFlags.None);
                        }
                    }
                } catch (Exception e) {
                    Fail(e);
                } finally {
                    Fail(null);
                }
            } catch (Exception e) {
                Logger.LogCriticalException("Dornenor.Irc.LineBasedSocketPump.Writer exited with exception", e);
            }
        }

        private void SetupTcpKeepalive() {
            // Three 32-bit values in machine byte order for IOControlCode.KeepAliveValues: on/off,
            // the time before the first probe, and the time between probes, both times in
            // milliseconds.
            var inValue = new byte[12];

            //Enable keepalives
            Array.Copy(BitConverter.GetBytes((UInt32)1), 0, inValue, 0, 4);

            //First keepalive after 10s
            Array.Copy(BitConverter.GetBytes((UInt32)10000), 0, inValue, 4, 4);

            //Consecutive keepalives 1s apart
            Array.Copy(BitConverter.GetBytes((UInt32)1000), 0, inValue, 8, 4);

            _socket.IOControl(IOControlCode.KeepAliveValues, inValue, null);
        }
    }
}
