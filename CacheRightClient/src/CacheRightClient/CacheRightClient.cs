/*
 * Adds a CacheRight page to the IIS Manager control panel and makes it available only for site-
 * and server-level connections. Initialize calls the base first, then builds one ModulePageInfo
 * for CacheRightClientPage, using the embedded icon for both image sizes, and registers it.
 * IsPageEnabled then decides from the current connection whether that page can open.
 */
using System;
using Microsoft.Win32;
using Microsoft.Web.Management.Client.Win32;
using Microsoft.Web.Management.Client;
using Microsoft.Web.Management.Server;
using System.Windows.Forms;
using System.Reflection;
using System.Drawing;
using ZenviLio;

namespace CacheRightClient
{
    class CacheRightClient : Microsoft.Web.Management.Client.Module
    {

        //IMPLEMENTS CACHERIGHT CLIENT
        protected override bool IsPageEnabled(ModulePageInfo pageInfo)
        {
            // The page opens only when the configuration path is a site or the server itself and
            // the base check also allows it; application or folder paths disable it.
            Connection c = (Connection)GetService(typeof(Connection));
            return (c.ConfigurationPath.PathType == ConfigurationPathType.Site ||
                    c.ConfigurationPath.PathType == ConfigurationPathType.Server) &&
                   base.IsPageEnabled(pageInfo);
        }

        protected override void Initialize(IServiceProvider serviceProvider, ModuleInfo moduleInfo)
        {
            base.Initialize(serviceProvider, moduleInfo);
            IControlPanel cp = (IControlPanel)GetService(typeof(IControlPanel));
            Bitmap icon = global::CacheRightClient.Properties.Resource.icon.ToBitmap();

            // Create the new ModulePageInfo object
            ModulePageInfo mpi = new ModulePageInfo(
                this,
                typeof(CacheRightClientPage),
                "CacheRight",
                "CacheRight Advanced access control",
                icon,
                icon);

            // Register it just like you would a standard page
            cp.RegisterPage(mpi);
            // Also register it into a category of the control panel UI
            cp.RegisterPage(ControlPanelCategoryInfo.Security, mpi);
            cp.RegisterPage(ControlPanelCategoryInfo.Iis, mpi);

        }
     }
}
