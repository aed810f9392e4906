// Stand-in for IIS Manager, the host program that loads CacheRight; no registry serves it. It does
// the host's part only: it creates the registered module provider, loads its client module, and
// shows the module's page for this machine, at server scope or for the site named on the command
// line.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.Management.Client;
using Microsoft.Web.Management.Client.Win32;
using Microsoft.Web.Management.Server;

namespace InetMgr
{
    public class Host : IServiceProvider, IControlPanel
    {
        // The module provider's type, as IIS registers it.
        const string ProviderType = "CacheRightServer.CacheRightServerProvider, CacheRightServer";

        readonly Connection connection;
        readonly Module module;
        public readonly List<ModulePageInfo> Pages = new List<ModulePageInfo>();

        public Host(Connection connection)
        {
            this.connection = connection;
            ModuleProvider provider = (ModuleProvider)Activator.CreateInstance(Type.GetType(ProviderType, true));
            provider.Name = "CacheRight";
            ModuleDefinition definition = provider.GetModuleDefinition(null);
            module = (Module)Activator.CreateInstance(Type.GetType(definition.ClientModuleTypeName, true));
            module.Initialize(this, new ModuleInfo(definition.Name, provider.ServiceType));
        }

        public object GetService(Type serviceType)
        {
            if (serviceType == typeof(IControlPanel))
                return this;
            if (serviceType == typeof(Connection))
                return connection;
            return null;
        }

        public void RegisterPage(ModulePageInfo pageInfo)
        {
            Pages.Add(pageInfo);
        }

        public void RegisterPage(string categoryName, ModulePageInfo pageInfo)
        {
            Pages.Add(pageInfo);
        }

        /// <summary>
        /// Makes the registered page, once however many categories it is under, or gives null where
        /// the module does not enable it.
        /// </summary>
        public ModuleDialogPage CreatePage()
        {
            ModulePageInfo pageInfo = Pages[0];
            if (!module.IsPageEnabled(pageInfo))
                return null;
            ModuleDialogPage page = (ModuleDialogPage)Activator.CreateInstance(pageInfo.PageType, true);
            ((IModulePage)page).Initialize(this, pageInfo);
            return page;
        }

        [STAThread]
        static void Main(string[] args)
        {
            ManagementConfigurationPath path = args.Length > 0
                ? new ManagementConfigurationPath(ConfigurationPathType.Site, args[0])
                : new ManagementConfigurationPath(ConfigurationPathType.Server, null);
            Host host = new Host(new Connection(Environment.MachineName, path));
            ModuleDialogPage page = host.CreatePage();
            Form window = new Form();
            window.Text = "IIS Manager - " + host.Pages[0].Title + " - " + (args.Length > 0 ? args[0] : Environment.MachineName);
            window.ClientSize = new Size(760, 500);
            if (page != null)
            {
                page.Dock = DockStyle.Fill;
                window.Controls.Add(page);
                window.Shown += delegate { ((IModulePage)page).OnActivated(true); };
            }
            Application.Run(window);
        }
    }
}
