/*
 * Gets the config root path by sending a GetConfigRootPath request over the given connection and
 * blocking until the reply arrives. Each request takes its Id from the shared MsgIdManager.
 */
using IscAppConnectorHost.Messages;

namespace IscAppConnectorHost.InformationProvider
{
    /// <summary>
    /// Asks the connector for the folder where apps keep their configuration.
    /// </summary>
    internal class UserPartitionInfoProvider
    {
        private readonly MsgIdManager _msgIdManager;
        private readonly IConnection _connection;

        public UserPartitionInfoProvider(MsgIdManager msgIdManager, IConnection connection)
        {
            _msgIdManager = msgIdManager;
            _connection = connection;
        }

        public string GetConfigRootPath()
        {
            var request = new Request {Id = _msgIdManager.NextId(), Method = "GetConfigRootPath"};
            // A Result that is not a string, or a missing one, becomes null here instead of
            // throwing.
            return _connection.SendAndReceive(request).Result as string;
        }
    }
}
