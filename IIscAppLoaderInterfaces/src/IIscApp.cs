using System.Net;

namespace IIscAppLoaderInterfaces
{
    /// <summary>
    /// The app that the host loads: Init with the connector, then Run, then values from the bus
    /// until Exit.
    /// </summary>
    public interface IIscApp
    {
        void Init(IIscAppConnector iscAppConn);
        void Run();
        void Exit();
        void OnValueReceived(uint coId, object value);
    }

    /// <summary>
    /// What the host offers the app: the device's parameters, its config folder and bus writes.
    /// </summary>
    public interface IIscAppConnector
    {
        int GetNumberParameter(uint num);
        IPAddress GetIpParameter(uint num);
        string GetTextParameter(uint num);
        string ConfigRootPath { get; }
        void WriteValue(uint coId, object value);
    }

    /// <summary>
    /// A bus value class that knows its raw KNX form.
    /// </summary>
    public interface IIscKnxValue
    {
        object GetKnxValue();
    }

    public class DataPointType
    {
        public DataPointType(ushort main, ushort sub)
        {
            Main = main;
            Sub = sub;
        }

        public ushort Main { get; }
        public ushort Sub { get; }
    }
}
