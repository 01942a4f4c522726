/*
 * Hands out request ids of the form "ConnectorHost_1", "ConnectorHost_2" and so on. A private lock
 * keeps each increment distinct when several threads build requests.
 */
namespace IscAppConnectorHost
{
    internal class MsgIdManager
    {
        private readonly object _lockObj;
        private int _idCounter;

        /// <summary>
        /// ctor
        /// </summary>
        public MsgIdManager()
        {
            _lockObj = new object();
            _idCounter = 0;
        }

        /// <summary>
        /// returns id for next request
        /// </summary>
        public string NextId()
        {
            lock (_lockObj)
            {
                return string.Format("ConnectorHost_{0}", ++_idCounter);
            }
        }
    }
}
