// Stand-in for the client side of the IIS Manager framework (Microsoft.Web.Management.Client and
// its Win32 pages), which no registry serves: only what the CacheRight client part and the host
// stand-in (stubs/InetMgr) call. The management service is called in-process.
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Web.Management.Server;

namespace Microsoft.Web.Management.Client
{
    public class ModuleInfo
    {
        /// <summary>
        /// This stub drops the name argument, while the real ModuleInfo keeps it as its Name.
        /// </summary>
        public ModuleInfo(string name, Type serviceType)
        {
            ServiceType = serviceType;
        }

        /// <summary>The management service of the module's provider.</summary>
        public Type ServiceType { get; private set; }
    }

    public abstract class Module
    {
        IServiceProvider serviceProvider;

        public ModuleInfo ModuleInfo { get; private set; }

        protected internal virtual void Initialize(IServiceProvider serviceProvider, ModuleInfo moduleInfo)
        {
            this.serviceProvider = serviceProvider;
            ModuleInfo = moduleInfo;
        }

        protected internal virtual bool IsPageEnabled(ModulePageInfo pageInfo)
        {
            return true;
        }

        protected object GetService(Type serviceType)
        {
            return serviceProvider.GetService(serviceType);
        }
    }

    public class ModulePageInfo
    {
        /// <summary>
        /// This stub keeps neither description nor largeImage, while the real ModulePageInfo keeps
        /// both for the host to show.
        /// </summary>
        public ModulePageInfo(Module associatedModule, Type pageType, string title, string description, Image smallImage, Image largeImage)
        {
            AssociatedModule = associatedModule;
            PageType = pageType;
            Title = title;
            SmallImage = smallImage;
        }

        public Module AssociatedModule { get; private set; }
        public Type PageType { get; private set; }
        public string Title { get; private set; }
        public Image SmallImage { get; private set; }
    }

    /// <summary>The host's list of pages, plain and by category.</summary>
    public interface IControlPanel
    {
        void RegisterPage(ModulePageInfo pageInfo);
        void RegisterPage(string categoryName, ModulePageInfo pageInfo);
    }

    public static class ControlPanelCategoryInfo
    {
        public const string Security = "Security";
        public const string Iis = "Iis";
    }

    public class Connection
    {
        public Connection(string serverName, ManagementConfigurationPath configurationPath)
        {
            ServerName = serverName;
            ConfigurationPath = configurationPath;
        }

        public string ServerName { get; private set; }
        public ManagementConfigurationPath ConfigurationPath { get; private set; }
    }

    public abstract class ModuleServiceProxy
    {
        internal Type ServiceType;

        /// <summary>
        /// Does the management service's part: calls the ModuleServiceMethod of that name on a new
        /// object of the provider's service type and returns what it returns.
        /// </summary>
        protected object Invoke(string methodName, params object[] parameters)
        {
            MethodInfo method = ServiceType.GetMethod(methodName);
            if (method == null || !method.IsDefined(typeof(ModuleServiceMethodAttribute), true))
                throw new MissingMethodException(ServiceType.FullName, methodName);
            return method.Invoke(Activator.CreateInstance(ServiceType), parameters);
        }
    }
}

namespace Microsoft.Web.Management.Client.Win32
{
    /// <summary>What the host calls on a page it shows.</summary>
    public interface IModulePage
    {
        void Initialize(IServiceProvider serviceProvider, ModulePageInfo pageInfo);
        void OnActivated(bool initialActivation);
    }

    /// <summary>A page with Apply and Cancel, which act while CanApplyChanges is true.</summary>
    public abstract class ModuleDialogPage : ContainerControl, IModulePage
    {
        IServiceProvider serviceProvider;
        ModulePageInfo pageInfo;

        /// <summary>
        /// IIS Manager offers Apply and Cancel for a dialog page in its Actions pane. This stub
        /// instead docks two buttons at the bottom of the page itself, and each does nothing while
        /// CanApplyChanges is false.
        /// </summary>
        protected ModuleDialogPage()
        {
            Button apply = new Button();
            apply.Text = "Apply";
            apply.Click += delegate { if (CanApplyChanges) ApplyChanges(); };
            Button cancel = new Button();
            cancel.Text = "Cancel";
            cancel.Click += delegate { if (CanApplyChanges) CancelChanges(); };
            FlowLayoutPanel buttons = new FlowLayoutPanel();
            buttons.FlowDirection = FlowDirection.RightToLeft;
            buttons.Dock = DockStyle.Bottom;
            buttons.Height = 32;
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(apply);
            Controls.Add(buttons);
        }

        protected abstract bool ApplyChanges();
        protected abstract bool CanApplyChanges { get; }
        protected abstract void CancelChanges();

        protected Connection Connection
        {
            get { return (Connection)serviceProvider.GetService(typeof(Connection)); }
        }

        protected ModuleServiceProxy CreateProxy(Type proxyType)
        {
            ModuleServiceProxy proxy = (ModuleServiceProxy)Activator.CreateInstance(proxyType, true);
            proxy.ServiceType = pageInfo.AssociatedModule.ModuleInfo.ServiceType;
            return proxy;
        }

        protected virtual void OnActivated(bool initialActivation)
        {
        }

        void IModulePage.Initialize(IServiceProvider serviceProvider, ModulePageInfo pageInfo)
        {
            this.serviceProvider = serviceProvider;
            this.pageInfo = pageInfo;
        }

        void IModulePage.OnActivated(bool initialActivation)
        {
            OnActivated(initialActivation);
        }
    }
}
