/*
 * Carries the host's JSON messages to and from the connector over UDP. A receive loop started by
 * the constructor sorts each datagram by its fields. Status messages and requests are raised as
 * events on a chained task. Any other object is a response, matched by Id to a caller blocked in
 * SendAndReceive. Stop ends the loop, and Dispose also closes the socket.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IscAppConnectorHost.Messages
{
    /// <summary>
    /// One JSON object per datagram to the connector's address and port, received on an ephemeral
    /// port. Requests and status messages are handled off the receive thread, because their
    /// handlers call SendAndReceive themselves, one after another in the order they arrived.
    /// </summary>
    public class UdpConnection : IConnection
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(UdpConnection));
        /// <summary>
        /// After this long, SendAndReceive throws TimeoutException. A reply that arrives later
        /// finds no waiter and is dropped.
        /// </summary>
        private static readonly TimeSpan ResponseTimeout = TimeSpan.FromSeconds(5);
        // Dates stay strings, as the host parses DateTime values itself.
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };

        private readonly UdpClient _client;
        private readonly IPEndPoint _connector;
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        /// <summary>
        /// Callers blocked in SendAndReceive, keyed by request Id. Dispatch completes the entry
        /// whose Id matches a response.
        /// </summary>
        private readonly ConcurrentDictionary<string, TaskCompletionSource<Response>> _pending = new ConcurrentDictionary<string, TaskCompletionSource<Response>>();
        /// <summary>
        /// The tail of the handler chain. Only the receive loop replaces it, through Handle, so the
        /// handlers run one at a time.
        /// </summary>
        private Task _handling = Task.CompletedTask;

        public UdpConnection(IPAddress connectorAddress, int connectorPort)
        {
            _connector = new IPEndPoint(connectorAddress, connectorPort);
            // Port 0 lets the operating system pick a free local port, which ReceivePort reports.
            // Replies from the connector must come back to that port.
            _client = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
            Task.Run(ReceiveLoop);
        }

        /// <summary>
        /// The empty delegates let Dispatch raise the events without a null check when nothing is
        /// subscribed.
        /// </summary>
        public event Action<Request> OnRequestReceived = delegate { };
        public event Action<StatusMessage> OnStatusReceived = delegate { };

        public int ReceivePort
        {
            get { return ((IPEndPoint)_client.Client.LocalEndPoint).Port; }
        }

        public void Send(object message)
        {
            var data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message, JsonSettings));
            _client.Send(data, data.Length, _connector);
        }

        public Response SendAndReceive(Request request)
        {
            // RunContinuationsAsynchronously keeps TrySetResult, called on the receive loop, from
            // running continuations of this task inline on that loop.
            var waiter = new TaskCompletionSource<Response>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The waiter is stored before sending, so a reply that arrives at once already finds
            // it.
            _pending[request.Id] = waiter;
            try
            {
                Send(request);
                // Blocks the calling thread for up to ResponseTimeout, which is 5 s.
                if (!waiter.Task.Wait(ResponseTimeout))
                {
                    throw new TimeoutException(string.Format("No response to {0} ({1}) from {2}", request.Method, request.Id, _connector));
                }
                return waiter.Task.Result;
            }
            finally
            {
                // Runs on success, on timeout and on a failed send alike, so abandoned Ids do not
                // pile up in _pending.
                _pending.TryRemove(request.Id, out waiter);
            }
        }

        private async Task ReceiveLoop()
        {
            while (!_stop.IsCancellationRequested)
            {
                UdpReceiveResult datagram;
                try
                {
                    // The token lets Stop cancel a receive that is waiting.
                    datagram = await _client.ReceiveAsync(_stop.Token);
                }
                catch (Exception e) when (e is OperationCanceledException || e is ObjectDisposedException)
                {
                    return;
                }
                catch (SocketException e)
                {
                    // A failed receive is only logged and does not end the loop.
                    Log.WarnFormat("Receive failed: {0}", e.Message);
                    continue;
                }

                try
                {
                    // Bad JSON or a message that does not map onto its type is logged and dropped,
                    // so one bad datagram cannot stop the loop.
                    Dispatch(JsonConvert.DeserializeObject<JObject>(Encoding.UTF8.GetString(datagram.Buffer), JsonSettings));
                }
                catch (Exception e)
                {
                    Log.ErrorFormat("Dropped a message that could not be read: {0}", e.Message);
                }
            }
        }

        private void Dispatch(JObject message)
        {
            // The order of the checks matters. An object with both MessageType and Method counts
            // as a status message, and one with neither counts as a response.
            if (message["MessageType"] != null)
            {
                var status = message.ToObject<StatusMessage>();
                Handle(() => OnStatusReceived(status));
            }
            else if (message["Method"] != null)
            {
                var request = message.ToObject<Request>();
                Handle(() => OnRequestReceived(request));
            }
            else
            {
                var response = message.ToObject<Response>();
                TaskCompletionSource<Response> waiter;
                // Responses without an Id, or for a request that already timed out, are ignored.
                if (response.Id != null && _pending.TryGetValue(response.Id, out waiter))
                {
                    waiter.TrySetResult(response);
                }
            }
        }

        private void Handle(Action handler)
        {
            // ContinueWith runs whether or not the previous handler failed. The catch also keeps
            // each link from faulting, so one failed handler never blocks the ones after it.
            _handling = _handling.ContinueWith(previous =>
            {
                try
                {
                    handler();
                }
                catch (Exception e)
                {
                    Log.ErrorFormat("Message handler failed: {0}", e);
                }
            }, TaskScheduler.Default);
        }

        public void Stop()
        {
            _stop.Cancel();
        }

        public void Dispose()
        {
            Stop();
            _client.Dispose();
        }
    }
}
