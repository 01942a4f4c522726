using System;

namespace IscAppConnectorHost.Messages
{
    /// <summary>
    /// A call to the other side; the answer is a Response with the same Id.
    /// </summary>
    public class Request
    {
        public string Id;
        public string Method;
        public Parameter[] ParameterList;
    }

    public class Response
    {
        public string Id;
        public object Result;
        public string Error;
    }

    /// <summary>
    /// Lifecycle message: Hello, HelloAgain, Ping or GoodBye, with the sender's receive port.
    /// </summary>
    public class StatusMessage
    {
        public string MessageType;
        public int Port;
        public AppState State;
    }

    /// <summary>
    /// Why the connector rejected a WriteValue; sent by name in Response.Error.
    /// </summary>
    public enum NativeHostWriteValueResponse
    {
        CoNotAvailable,
        TypeMismatch,
        ValueOutOfRange
    }

    public interface IConnection : IDisposable
    {
        event Action<Request> OnRequestReceived;
        event Action<StatusMessage> OnStatusReceived;
        int ReceivePort { get; }
        void Send(object message);
        Response SendAndReceive(Request request);
        void Stop();
    }
}
