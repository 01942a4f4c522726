/*
 * Maps CLR and KNX value types to the type tags written into request parameters, and tells whether
 * the process runs on a Unix-like platform. The mapping matches only the type's simple Name, so
 * any type whose Name equals a case label gets that tag, whatever its namespace.
 */
using System;
using System.Reflection;
using log4net;

namespace IscAppConnectorHost
{
    internal class Helper
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Worked cases: typeof(uint) gives "DWord", typeof(int) and typeof(short) give "Long",
        /// DptColourRGB gives "DWord", and DptTimeOfDay gives "TimeOfDay". Any name not listed is
        /// logged and then raises InvalidCastException, so callers get no tag for an unmapped type.
        /// </summary>
        public static string SystemType2TypeName(Type type)
        {
            switch (type.Name)
            {
                case "String":
                {
                    return "String";
                }
                case "Int16":
                case "Int32":
                {
                    return "Long";
                }
                case "UInt32":
                case "DptColourRGB":
               {
                    return "DWord";
                }
                case "UInt16":
                {
                    return "Word";
                }
                case "Single":
                case "Float":
                case "Double":
                {
                    return "Float";
                }
                case "Boolean":
                {
                    return "Boolean";
                }
                case "SByte":
                case "Byte":
                case "DptControl":
                case "DptControlDimmingBlinds":
                case "DptSceneControl":
                case "DptSceneInfo":
                {
                    return "Byte";
                }
                case "DateTime":
                case "DptDateTime":
                {
                    return "DateTime";
                }
                case "DptTimeOfDay":
                {
                    return "TimeOfDay";
                }
                default:
                {
                    Log.ErrorFormat("{0} is not assignable to a known type", type.Name);
                    throw new InvalidCastException(string.Format("Cannot convert type {0}", type));
                }
            }
        }
        // checks whether program is run on linux machine
        public static bool IsRunningOnLinux()
        {
            var os = Environment.OSVersion;
            // The platform is cast to int so that the switch can also match the raw value 128,
            // which has no named PlatformID member; Unix, MacOSX and 128 give true and every other
            // platform gives false.
            var pid = (int)os.Platform;
            switch (pid)
            {
                case (int)PlatformID.Unix:
                case (int)PlatformID.MacOSX:
                case 128:
                    return true;
                default:
                    return false;
            }
        }

    }
}
