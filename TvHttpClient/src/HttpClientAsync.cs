/*
 * Sends a raw request string to TCP port 55000 of a given address without blocking, by chaining
 * Begin/End calls: connect, then write the UTF-8 bytes, then read in 512-byte rounds until the
 * peer closes or the header and the Content-Length body have arrived. One MyAsyncState per request
 * travels through every callback as AsyncState. It carries the socket, buffers, decoder, parse
 * progress, cancellation token and the caller's callback. Each callback checks the token first, so
 * cancellation takes effect between steps and does not abort a step in flight. The ending paths
 * close the socket and then hand the caller an HttpPostAsyncResult holding either the decoded
 * response text or a ProcessState error.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using log4net;

namespace TvHttpClient
{
    public class HttpClientAsync
    {
        private static readonly ILog Logger = LogManager.GetLogger("HttpCommunication");
        /// <summary>
        /// Read once when the type is initialised, so the debug guards below follow the log level
        /// at that moment, not later changes.
        /// </summary>
        private static readonly bool isDebugEnabled = Logger.IsDebugEnabled;
        /// <summary>
        /// Shared by all instances and incremented atomically, so two constructors on different
        /// threads get different numbers.
        /// </summary>
        private static uint InstanceCounter = 0;
        /// <summary>
        /// Together with the per-request number it forms the "[instance_request]" tag in every log
        /// line, e.g. "[3_17]".
        /// </summary>
        private readonly uint instanceNumber;
        /// <summary>
        /// Per-instance request number; it is incremented atomically, so concurrent SendRequest
        /// calls on one instance get different numbers.
        /// </summary>
        private uint counter;

        public HttpClientAsync()
        {
            instanceNumber = Interlocked.Increment(ref InstanceCounter);
        }

        /// <summary>
        /// Starts the connect and returns at once with the request number; the outcome arrives
        /// later through requestCallback, called from the asynchronous completion. The whole raw
        /// string is encoded as UTF-8 and sent unchanged, so it must already be a complete HTTP
        /// request.
        /// </summary>
        public uint SendRequest(string raw, IPAddress ip, AsyncCallback requestCallback, CancellationToken cancellationToken)
        {
            if (ip == null)
            {
                throw new ArgumentNullException("ip", "I can not send to a ip if you don't gave me one, dude");
            }

            var state = new MyAsyncState
            {
                client = new TcpClient(),
                sendBuffer = Encoding.UTF8.GetBytes(raw),
                requestNo = Interlocked.Increment(ref counter),
                requestCallback = requestCallback,
                cancelToken = cancellationToken,
            };
            state.client.SendTimeout = 500;
            state.client.ReceiveTimeout = 1000;
            // The state object comes back as ar.AsyncState in OnConnectCB and is passed on to each
            // following step.
            state.client.BeginConnect(ip, 55000, OnConnectCB, state);
            if (isDebugEnabled) Logger.Debug(string.Format("[{0}_{1}] BeginConnect called ", instanceNumber, state.requestNo));
            return state.requestNo;
        }

        private void OnConnectCB(IAsyncResult ar)
        {
            var state = (MyAsyncState)ar.AsyncState;
            // Cancellation is only polled once the connect has finished; the token does not
            // interrupt the connect itself. The same check opens the write and read callbacks.
            if (state.cancelToken.IsCancellationRequested)
            {
                Logger.Warn(string.Format("[{0}_{1}] OnConnectCB called but cancellation is requested, do nothing further",
                        instanceNumber, state.requestNo));
                // The first argument becomes IsCompleted. It is true here but false in the write
                // and read cancellation paths, and TvHttpClientAsync acts only on results whose
                // IsCompleted is true.
                state.InvokeResultHandlerAndCloseClient(new HttpPostAsyncResult(true, HttpPostAsyncResult.ProcessState.Canceled));
                return;
            }

            if (isDebugEnabled) Logger.Debug(string.Format("[{0}_{1}] OnConnectCB called IsCompleted: {2}", instanceNumber, state.requestNo, ar.IsCompleted));

            if (ar.IsCompleted)
            {
                // A failed connect leaves the socket unconnected, so the request ends as
                // ConnectFailed without writing.
                if (!state.client.Connected)
                {
                    state.InvokeResultHandlerAndCloseClient(new HttpPostAsyncResult(true, HttpPostAsyncResult.ProcessState.ConnectFailed));
                    return;
                }

                state.client.EndConnect(ar);
                state.stream = state.client.GetStream();
                state.stream.ReadTimeout = 500;
                state.stream.WriteTimeout = 1000;
                // The complete buffer goes to a single BeginWrite, and OnWriteCB continues the
                // chain.
                state.stream.BeginWrite(state.sendBuffer, 0, state.sendBuffer.Length, OnWriteCB, state);
                if (isDebugEnabled) Logger.Debug(string.Format("[{0}_{1}] BeginWrite called", instanceNumber, state.requestNo));
                return;
            }
        }

        private void OnWriteCB(IAsyncResult ar)
        {
            var state = (MyAsyncState)ar.AsyncState;
            if (state.cancelToken.IsCancellationRequested)
            {
                Logger.Warn(string.Format("[{0}_{1}] OnWriteCB called but cancellation is requested, do nothing further", instanceNumber, state.requestNo));
                state.InvokeResultHandlerAndCloseClient(new HttpPostAsyncResult(false, HttpPostAsyncResult.ProcessState.Canceled));
                return;
            }

            if (isDebugEnabled) Logger.Debug(string.Format("[{0}_{1}] OnWriteCB called IsCompleted: {2}", instanceNumber, state.requestNo, ar.IsCompleted));

            if (ar.IsCompleted)
            {
                try
                {
                    // EndWrite raises any error of the send, which ends the request as
                    // WriteFailed.
                    state.stream.EndWrite(ar);
                }
                catch (Exception e)
                {

                    Logger.Warn(string.Format("[{0}_{1}] OnWriteCB exception occured {2}", instanceNumber, state.requestNo, e.Message));
                    state.InvokeResultHandlerAndCloseClient(new HttpPostAsyncResult(true, HttpPostAsyncResult.ProcessState.WriteFailed));
                    return;
                }

                try
                {
                    // Both are created only after a successful write and are reused by every
                    // OnReadCb round; the builder accumulates the decoded text of all rounds.
                    state.responseBuilder = new StringBuilder();
                    state.readBuffer = new byte[512];
                    state.stream.BeginRead(state.readBuffer, 0, state.readBuffer.Length, OnReadCb, state);
                    if (isDebugEnabled) Logger.Debug(string.Format("[{0}_{1}] BeginRead called", instanceNumber, state.requestNo));
                }
                catch (Exception e)
                {
                    Logger.Warn(string.Format("[{0}_{1}] OnWriteCB exception occured {2}", instanceNumber, state.requestNo, e.Message));
                    // A failure to start the read is reported as ReadFailed, not WriteFailed.
                    state.InvokeResultHandlerAndCloseClient(new HttpPostAsyncResult(true, HttpPostAsyncResult.ProcessState.ReadFailed));
                }
            }
        }

        private void OnReadCb(IAsyncResult ar)
        {
            var state = (MyAsyncState)ar.AsyncState;
            if (state.cancelToken.IsCancellationRequested)
            {
                Logger.Warn(string.Format("[{0}_{1}] OnReadCb called but cancellation is requested, do nothing further",
                        instanceNumber, state.requestNo));

                state.InvokeResultHandlerAndCloseClient(new HttpPostAsyncResult(false, HttpPostAsyncResult.ProcessState.Canceled));
                return;
            }

            if (isDebugEnabled) Logger.Debug(string.Format("[{0}_{1}] OnReadCb called IsCompleted: {2}", instanceNumber, state.requestNo, ar.IsCompleted));

            if (ar.IsCompleted)
            {
                try
                {
                    // j is this round's byte count; zero means the peer has closed the connection.
                    int j = state.stream.EndRead(ar);
                    // One decoder serves all reads, so a multi-byte UTF-8 character split across
                    // two reads is kept until its last byte arrives.
                    var chars = new char[Encoding.UTF8.GetMaxCharCount(j)];
                    state.responseBuilder.Append(chars, 0, state.decoder.GetChars(state.readBuffer, 0, j, chars, 0));

                    // A zero-byte read means the peer closed the connection, so what has arrived
                    // is handed on as it is.
                    if (j > 0 && state.NeedMoreData())
                    {
                        // Each round reads into the same 512-byte buffer from offset 0, because
                        // the previous bytes are already decoded into responseBuilder.
                        state.stream.BeginRead(state.readBuffer, 0, state.readBuffer.Length, OnReadCb, state);
                        if (isDebugEnabled) Logger.Debug(string.Format("[{0}_{1}] BeginRead called (more data available)", instanceNumber, state.requestNo));
                        return;
                    }
                    else
                    {
                        if (isDebugEnabled) Logger.Debug(string.Format("[{0}_{1}] OnReadCb call requestCallback", instanceNumber, state.requestNo));
                        // The whole text, status line and headers included, is handed on as
                        // Response.
                        state.InvokeResultHandlerAndCloseClient(new HttpPostAsyncResult(true, state.responseBuilder.ToString()));
                    }
                }
                catch (Exception e)
                {
                    Logger.Warn(string.Format("[{0}_{1}] OnReadCb exception occured {2}", instanceNumber, state.requestNo, e.Message));
                    // Any error from EndRead, decoding, NeedMoreData or the next BeginRead ends
                    // the request as ReadFailed.
                    state.InvokeResultHandlerAndCloseClient(new HttpPostAsyncResult(true, HttpPostAsyncResult.ProcessState.ReadFailed));
                }
            }
        }

        /// <summary>
        /// Each step is started by the previous callback, so the steps run one after another and no
        /// two callbacks touch these fields at once.
        /// </summary>
        private class MyAsyncState
        {
            public uint requestNo;
            public TcpClient client;
            public NetworkStream stream;
            public byte[] sendBuffer;
            public byte[] readBuffer;
            public StringBuilder responseBuilder;
            public Decoder decoder = Encoding.UTF8.GetDecoder();
            public AsyncCallback requestCallback;
            public CancellationToken cancelToken;

            /// <summary>
            /// Close comes first and the callback runs in a finally block, so the caller is told
            /// even if Close throws; that exception still propagates after the callback.
            /// </summary>
            public void InvokeResultHandlerAndCloseClient(IAsyncResult result)
            {
                try
                {
                    client.Close();
                }
                finally
                {
                    requestCallback.Invoke(result);
                }
            }

            /// <summary>
            /// This stays null until a Content-Length header has been parsed; once set, it is not
            /// parsed again.
            /// </summary>
            private uint? contentLength;

            /// <summary>
            /// Finds the first "Content-Length:" case-insensitively and parses the text after its
            /// 15 characters up to the next CRLF. uint.TryParse accepts the surrounding spaces,
            /// e.g. "Content-Length: 42\r\n" gives " 42" and 42. Returns false while that line is
            /// incomplete, so a later read retries.
            /// </summary>
            private bool TryParseContentLength(string response, out uint value)
            {
                value = 0;
                int indexOf = response.IndexOf("Content-Length:", 0, StringComparison.OrdinalIgnoreCase);
                if (indexOf < 0) return false;
                int indexEOL = response.IndexOf("\r\n", indexOf, StringComparison.Ordinal);
                if (indexEOL < 0) return false;

                uint val;
                if (uint.TryParse(response.Substring(indexOf + 15, indexEOL - (indexOf + 15)), out val))
                {
                    value = val;
                    return true;
                }
                return false;
            }

            private bool WholeHeaderReceived(string response)
            {
                const string headerSep = "\r\n\r\n";
                return response.Contains(headerSep);
            }

            /// <summary>
            /// Without a parsed length, reading goes on until the blank line after the header; if
            /// no Content-Length came by then, the response is finished with whatever body arrived.
            /// With a length, reading goes on until the body reaches it, e.g. length 10 with 6 body
            /// bytes gives true.
            /// </summary>
            public bool NeedMoreData()
            {
                var response = responseBuilder.ToString();
                if (!contentLength.HasValue)
                {
                    uint val;
                    if (TryParseContentLength(response, out val))
                    {
                        contentLength = val;
                    }
                    else
                    {
                        if(WholeHeaderReceived(response)) return false;
                        return true;
                    }
                }

                if (IsAllContentReceived(response, contentLength.Value))
                {
                    return false;
                }
                return true;
            }

            /// <summary>
            /// Compares the body's UTF-8 bytes against Content-Length.
            /// </summary>
            private bool IsAllContentReceived(string response, uint contentLength)
            {
                const string headerSep = "\r\n\r\n";
                int i = response.IndexOf(headerSep, StringComparison.Ordinal);
                if (i < 0) return false;

                // Only the text after the blank line is counted; bytes still held by the decoder
                // are not in the text yet.
                var bodyReceivedLength = Encoding.UTF8.GetByteCount(response.Substring(i + headerSep.Length));
                // Using >= lets a body longer than announced finish the request too.
                return bodyReceivedLength >= contentLength;
            }
        }

        /// <summary>
        /// The outcome handed to requestCallback. The error constructor also stores the
        /// ProcessState as AsyncState, and Response stays null for errors. The IAsyncResult members
        /// are explicit, so IsCompleted is read through the interface, as TvHttpClientAsync does.
        /// </summary>
        public class HttpPostAsyncResult : IAsyncResult
        {
            public enum ProcessState
            {
                Success,
                ConnectFailed,
                WriteFailed,
                ReadFailed,
                Canceled
            }

            private ProcessState _state;
            private bool _isCompleted;
            private readonly WaitHandle _asyncWaitHandle;
            public readonly string Response;
            private bool _completedSynchronously;
            object IAsyncResult.AsyncState
            {
                get { return _asyncState; }
            }
            private object _asyncState = new object();

            public HttpPostAsyncResult(bool completed, ProcessState error)
            {
                _isCompleted = completed;

                _state = error;
                _asyncState = error;
            }
            /// <summary>
            /// Success here means a response was received; the HTTP status inside Response can
            /// still be an error.
            /// </summary>
            public HttpPostAsyncResult(bool completed, string response)
            {
                _isCompleted = completed;
                _state = ProcessState.Success;
                Response = response;
            }

            bool IAsyncResult.IsCompleted
            {
                get { return _isCompleted; }
            }

            WaitHandle IAsyncResult.AsyncWaitHandle
            {
                get { return _asyncWaitHandle; }
            }


            bool IAsyncResult.CompletedSynchronously
            {
                get { return _completedSynchronously; }
            }

            public bool IsSuccess
            {
                get { return _state == ProcessState.Success; }
            }

            public ProcessState State
            {
                get { return _state; }
            }

        }
    }
}
