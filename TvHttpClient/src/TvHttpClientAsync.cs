/*
 * Turns HttpClientAsync's callback-based request into a blocking call. It starts the request,
 * waits up to 1.5 s on an AutoResetEvent that the completion callback sets, and returns an
 * HttpResponse split into status, header and body, or null with an HttpErrorStates reason.
 * sendLock lets one request per instance run at a time. Each running request's
 * CancellationTokenSource is listed by request number so CancelActiveOperations can cancel it, and
 * that call also stops the client for good.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using log4net;

namespace TvHttpClient
{
    public class TvHttpClientAsync : ITvHttpClient
    {
        /// <summary>
        /// _stopped is only ever set to true, so after CancelActiveOperations every SendRequest
        /// returns null with ClientStopped. _sendErrorLogged limits the failure warning to the
        /// first of a run of failures.
        /// </summary>
        private bool _sendErrorLogged,
                     _stopped;
        private static readonly ILog Logger = LogManager.GetLogger("HttpCommunication");
        private static readonly bool isDebugEnabled = Logger.IsDebugEnabled;
        private static readonly bool isInfoEnabled = Logger.IsInfoEnabled;
        private HttpClientAsync _asyncClient;
        /// <summary>
        /// Guarded by locking the list itself. Entries are added and removed inside sendLock, so
        /// the list holds at most one entry at a time.
        /// </summary>
        private readonly List<KeyValuePair<uint, CancellationTokenSource>> _pendingOperations;
        /// <summary>
        /// Serialises SendRequest calls. CancelActiveOperations takes only the list lock, so it can
        /// run while a request is waiting.
        /// </summary>
        private object sendLock = new object();
        private static readonly string responseEnd = "\r\n\r\n";

        public TvHttpClientAsync()
        {
            _asyncClient = new HttpClientAsync();
            _pendingOperations = new List<KeyValuePair<uint, CancellationTokenSource>>();
        }

        public void CancelActiveOperations()
        {
            List<KeyValuePair<uint, CancellationTokenSource>> cancelItems;

            lock (_pendingOperations)
            {
                _stopped = true;
                // A snapshot taken under the lock, so the cancels below run without holding it
                // while SendRequest may still remove its entry.
                cancelItems = _pendingOperations.ToArray().ToList();
            }

            cancelItems.ForEach(pair =>
            {
                try
                {
                    Logger.Warn(string.Format("Cancel request {0}", pair.Key));
                    // Each cancel has its own try, so one failure does not stop the rest.
                    pair.Value.Cancel();
                }
                catch (Exception e)
                {
                    Logger.Warn(string.Format("Failed to cancel request {0}; ex:{1}", pair.Key, e.Message));
                }
            });
        }

        public HttpResponse SendRequest(string content, string soapAction, IPAddress ip)
        {
            HttpErrorStates errorCode;
            return SendRequest(content, soapAction, ip, out errorCode);
        }

        public HttpResponse SendRequest(string content, string soapAction, IPAddress ip, out HttpErrorStates ec)
        {
            // Content-Length counts UTF-8 bytes of the body, so "é" counts as 2.
            var bodyLength = Encoding.UTF8.GetBytes(content).Length;

            var sendData = "POST /pac/control_0 HTTP/1.1\r\n" +
                "Accept: text/xml\r\n" +
                "Cache-Control: no-cache\r\n" +
                "Pragma: no-cache\r\n" +
                "SOAPACTION: " + soapAction + "\r\n" +
                "Content-Type: text/plain; charset=utf-8\r\n" +
                "Host: " + ip + ":55000\r\n" +
                "Content-Length: " + bodyLength + "\r\n" +
                "Connection: Close" + responseEnd;

            return SendRequest(sendData + content, ip, out ec);
        }

        /// <summary>
        /// When no response is returned, ec names the reason: ClientStopped, TimeOut, a transport
        /// failure or UnknownError.
        /// </summary>
        public HttpResponse SendRequest(string raw, IPAddress ip, out HttpErrorStates ec)
        {
            lock (sendLock)
            {
                lock (_pendingOperations)
                {
                    // Checked under the same lock that CancelActiveOperations uses to set the
                    // flag.
                    if (_stopped)
                    {
                        ec = HttpErrorStates.ClientStopped;
                        return null;
                    }
                }

                if (isDebugEnabled) Logger.Debug(string.Format("Send {0} to {1}", raw ?? String.Empty, ip));
                // One 1.5 s limit covers connect, write and all reads together.
                TimeSpan timeout = TimeSpan.FromSeconds(1.5);
                var waitEvent = new AutoResetEvent(false);
                HttpResponse result = null;
                HttpErrorStates resultState = HttpErrorStates.UnknownError;
                var cts = new CancellationTokenSource();
                var reqNr = _asyncClient.SendRequest(raw, ip, ar =>
                {
                    if (isDebugEnabled) Logger.Debug(string.Format("Request to {0} isCompleted {1}", ip, ar.IsCompleted));
                    // Results with IsCompleted false are skipped entirely, including the Set in
                    // finally, so the wait then runs until the timeout.
                    if (ar.IsCompleted)
                    {
                        try
                        {
                            var asyncResult = (HttpClientAsync.HttpPostAsyncResult)ar;
                            switch (asyncResult.State)
                            {
                                case HttpClientAsync.HttpPostAsyncResult.ProcessState.Success:
                                    resultState = HttpErrorStates.Success;
                                    break;
                                case HttpClientAsync.HttpPostAsyncResult.ProcessState.ConnectFailed:
                                    resultState = HttpErrorStates.ConnectFailed;
                                    break;
                                case HttpClientAsync.HttpPostAsyncResult.ProcessState.WriteFailed:
                                    resultState = HttpErrorStates.WriteFailed;
                                    break;
                                case HttpClientAsync.HttpPostAsyncResult.ProcessState.ReadFailed:
                                    resultState = HttpErrorStates.ReadFailed;
                                    break;
                                case HttpClientAsync.HttpPostAsyncResult.ProcessState.Canceled:
                                    resultState = HttpErrorStates.ClientStopped;
                                    // Leaving here still runs the finally block, so the waiting
                                    // thread is woken.
                                    return;
                            }
                            if (asyncResult.IsSuccess)
                            {
                                if (isDebugEnabled) Logger.Debug(string.Format("Received: {0}", asyncResult.Response));
                                // The text is split at the first blank line only, so a body that
                                // itself contains CRLFCRLF is kept whole.
                                var s = asyncResult.Response.Split(new string[] { "\r\n\r\n" }, 2, StringSplitOptions.None);
                                var header = s.Length >= 1 ? s[0] : string.Empty;
                                var body = s.Length >= 2 ? s[1] : string.Empty;
                                // An unparsable status line turns a transport success into
                                // UnknownError and leaves result null.
                                var sc = HttpResponse.ParseHttpStatusCode(header);
                                if (sc == null)
                                {
                                    Logger.Warn(string.Format("Received invalid http header from {0}, unable to parse status code from: {1}",
                                            ip, header));
                                    resultState = HttpErrorStates.UnknownError;
                                }
                                else
                                {
                                    result = new HttpResponse(sc.Value, header, body);
                                }
                            }
                            else
                            {
                                Logger.Warn(string.Format("Failed to send request to {0}: {1}", ip, asyncResult.State));
                            }
                        }
                        catch (Exception e)
                        {
                            Logger.Error(string.Format("Request to {0} failed {1}", ip, e.Message));
                        }
                        finally
                        {
                            if (!waitEvent.Set())
                            {
                                Logger.Warn("Call SendRequest-AutoResetEvent-Set-methode returned false");
                            }
                        }
                    }
                }, cts.Token);

                // Registered under the number HttpClientAsync returned, so CancelActiveOperations
                // can reach this request while it is being waited on.
                lock (_pendingOperations)
                {
                    _pendingOperations.Add(new KeyValuePair<uint, CancellationTokenSource>(reqNr, cts));
                }

                // On timeout the token is cancelled, and HttpClientAsync notices it at its next
                // step and closes the socket. A callback that still runs later writes the captured
                // locals and sets the event, but ec is already TimeOut.
                if (!waitEvent.WaitOne(timeout))
                {
                    cts.Cancel();
                    Logger.Warn(string.Format("Http-Request {0} to {1} not finished within {2} seconds", reqNr, ip, timeout.TotalSeconds));
                    ec = HttpErrorStates.TimeOut;
                }
                else
                {
                    // resultState keeps UnknownError if the callback failed before assigning it,
                    // e.g. on a failed cast.
                    ec = resultState;
                }

                if (isDebugEnabled) Logger.Debug(string.Format("Http-Request {0} to {1} finished ({2}).", reqNr, ip, ec));

                lock (_pendingOperations)
                {
                    // The entry is removed by request number whatever the outcome.
                    _pendingOperations.RemoveAll(pair => pair.Key == reqNr);
                }
                // For example, three failures in a row log one warning; a success resets the flag,
                // so the next failure logs again.
                if (ec != HttpErrorStates.Success)
                {
                    if (!_sendErrorLogged)
                    {
                        Logger.Warn(string.Format("Send request to {0} failed ({1})", ip, ec));
                        _sendErrorLogged = true;
                    }
                }
                else
                {
                    _sendErrorLogged = false;
                }
                return result;
            }
        }
    }
}
