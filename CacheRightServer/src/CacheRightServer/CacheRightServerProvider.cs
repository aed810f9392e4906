/*
 * Registers the management module. Its definition points the client side at the
 * CacheRightClient.CacheRightClient type in a fixed strong-named CacheRightClient assembly,
 * CacheRightServerService handles its service calls, and every scope is accepted.
 */
using System;
using Microsoft.Web.Management.Server;


namespace CacheRightServer
{
    class CacheRightServerProvider : ModuleProvider
    {
        public override ModuleDefinition GetModuleDefinition(IManagementContext context)
        {
            string fragment = @"CacheRightClient, Version=1.0.0.13, Culture=neutral, PublicKeyToken=8dd8bc0bbb416a9f";
            return new ModuleDefinition(Name, @"CacheRightClient.CacheRightClient," + fragment);
        }

        public override Type ServiceType
        {
            get { return typeof(CacheRightServerService); }
        }

        public override bool SupportsScope(ManagementScope scope)
        {
            return true;
        }
    }
}
