// Stand-in for the server side of the IIS Manager framework (Microsoft.Web.Management.Server),
// which no registry serves: only what the CacheRight server part calls.
using System;
using System.Collections.Generic;

namespace Microsoft.Web.Management.Server
{
    /// <summary>Arguments and results of a management service call, keyed by index.</summary>
    public class PropertyBag : Dictionary<int, object>
    {
    }

    public interface IManagementContext
    {
    }

    public enum ManagementScope
    {
        Server,
        Site,
        Application
    }

    public enum ConfigurationPathType
    {
        Server,
        Site,
        Application,
        Folder
    }

    /// <summary>Where a connection points: the server, or a site on it.</summary>
    public class ManagementConfigurationPath
    {
        public ManagementConfigurationPath(ConfigurationPathType pathType, string siteName)
        {
            PathType = pathType;
            SiteName = siteName;
        }

        public ConfigurationPathType PathType { get; private set; }
        public string SiteName { get; private set; }
    }

    public class ModuleDefinition
    {
        public ModuleDefinition(string name, string clientModuleTypeName)
        {
            Name = name;
            ClientModuleTypeName = clientModuleTypeName;
        }

        public string Name { get; private set; }
        public string ClientModuleTypeName { get; private set; }
    }

    /// <summary>The server half of a module: names its client module and its management service.</summary>
    public abstract class ModuleProvider
    {
        /// <summary>The name the module is registered under with the host.</summary>
        public string Name { get; set; }
        public abstract Type ServiceType { get; }
        public abstract ModuleDefinition GetModuleDefinition(IManagementContext context);
        public abstract bool SupportsScope(ManagementScope scope);
    }

    /// <summary>Base of a management service; the host makes a new one for each call.</summary>
    public abstract class ModuleService
    {
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ModuleServiceMethodAttribute : Attribute
    {
        public bool PassThrough { get; set; }
    }
}
