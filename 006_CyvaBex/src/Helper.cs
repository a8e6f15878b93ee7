/*
 * Maps .NET types to type-name strings by matching each type's simple name, and reports whether
 * the runtime says it is on a Unix-like platform. The two static methods do not depend on each
 * other and share only the class logger, which records a failed mapping just before the exception
 * is thrown.
 */
using System;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;

namespace CyvaBex
{
    internal class Helper
    {
        /// <summary>
        /// Reflection supplies the declaring type, so the logger is named after this class without
        /// a hard-coded name.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        // Table to map .Net types defined in ETS to ISC Application Programming Interface specified types
        public static string SystemType2TypeName(Type type)
        {
            // Matching uses only the simple name, without the namespace, so any type with that
            // name maps the same way; typeof(int).Name is "Int32", which gives "Long".
            switch (type.Name)
            {
                case "String":
                    return "String";
                case "Int16":
                case "Int32":
                    return "Long";
                case "UInt32":
                case "DptColourRGB":
                    return "DWord";
                case "UInt16":
                    return "Word";
                case "Single":
                case "Float":
                case "Double":
                    return "Float";
                case "Boolean":
                    return "Boolean";
                case "SByte":
                case "Byte":
                case "DptControl":
                case "DptControlDimmingBlinds":
                case "DptSceneControl":
                case "DptSceneInfo":
                    return "Byte";
                case "DateTime":
                case "DptDateTime":
                    return "DateTime";
                case "DptTimeOfDay":
                    return "TimeOfDay";

                // An unmatched name is logged and then raises InvalidCastException, so callers
                // never get a null or empty name back.
                default:
                    Log.Error(type.Name + " is not assignable to a known type");
                    throw new InvalidCastException($"Cannot convert type {type}");
            }
        }
        
        public static bool IsRunningOnLinux()
        {
            PlatformID platform = Environment.OSVersion.Platform;
            switch (platform)
            {
                // MacOSX also returns true, so the method answers for any Unix-like platform, not
                // only Linux.
                case PlatformID.Unix:
                case PlatformID.MacOSX:
                    return true;
            }

            // Legacy Mono reports Unix as 128
            return (int)platform == 128;
        }
    }
}
