/*
 * Builds the full display name of this assembly with its simple name replaced by CacheRightClient,
 * computes it once and caches it, so the reference keeps this assembly's version, culture and
 * public key token.
 */
using System;

namespace CacheRightServer
{
    static class AssemblyRef
    {
        static string client;

        internal static string Client
        {
            get
            {
                if (client == null)
                {
                    System.Reflection.AssemblyName name = typeof(AssemblyRef).Assembly.GetName();
                    string fullname = name.FullName;
                    client = fullname.Replace(name.Name, "CacheRightClient");
                }
                return client;
            }
        }
    }
}
