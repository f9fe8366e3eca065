/*
 * Creates an object by type name at run time: the domain string is prefixed with the
 * SOLNOTEC.SDK.Platform namespace, resolved to a type, and built with the owner, device and
 * testing flag as constructor arguments.
 */
using SOLNOTEC.BaseClass;
using System;

namespace SOLNOTEC.SDK.Platform
{
    public class PlatformPair
    {
        public PlatformPair(string key, string objectName)
        {
            Key = key;
            Object = objectName;
        }

        public string Key { get; set; }
        public string Object { get; set; }

        public static object CreatePairedObject(string domain, CPLLCSDKPlatform owner, SOLNOTECBaseDevice device, bool testing = false)
        {
            string typeName = "SOLNOTEC.SDK.Platform." + domain;

            // find the Object type
            Type type = Type.GetType(typeName);
            if (type != null) return Activator.CreateInstance(type, owner, device, testing);

            // Type.GetType with an unqualified name searches only the calling assembly and the
            // core library, so each loaded assembly is tried in turn; null comes back if none has
            // the type.
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                type = assembly.GetType(typeName);
                if (type != null) break;
            }

            return type == null ? null : Activator.CreateInstance(type, owner, device, testing);
        }
    }
}
