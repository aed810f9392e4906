/*
 * Builds, for each test, a fresh temporary root holding a minimal applicationHost.config with one
 * site whose physical path is a folder under that root, points windir at the root, and resets the
 * product's registry keys to known values. Tests run one at a time because they all share the
 * process environment and the registry.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CacheRight.Tests
{
    /// <summary>
    /// What the installer and IIS leave, made anew for each test: one site "Default Web Site" (id 1)
    /// in an applicationHost.config under a windir of the run's own, and the product's registry keys.
    /// </summary>
    public abstract class TestSite : IDisposable
    {
        public const string Product = @"SOFTWARE\Melvevio\CacheRight";
        /// <summary>
        /// A new GUID per instance keeps each test's files apart; xUnit makes one instance per
        /// test.
        /// </summary>
        protected readonly string Root = Path.Combine(Path.GetTempPath(), "cacheright-" + Guid.NewGuid().ToString("N"));
        protected string Folder { get { return Path.Combine(Root, "site"); } }
        protected string RulesPath { get { return Path.Combine(Folder, "rules.cr"); } }
        protected string ProgFiles { get { return Path.Combine(Root, "prog"); } }

        protected TestSite()
        {
            string config = Path.Combine(Root, "system32", "inetsrv", "config");
            Directory.CreateDirectory(config);
            Directory.CreateDirectory(Folder);
            Directory.CreateDirectory(ProgFiles);
            // The file sits under windir at system32\inetsrv\config, where IIS keeps it, so code
            // that locates it through windir reads this one.
            File.WriteAllText(Path.Combine(config, "applicationHost.config"),
                "<configuration><system.applicationHost><sites><siteDefaults />" +
                "<site name=\"Default Web Site\" id=\"1\"><bindings /><application path=\"/\">" +
                "<virtualDirectory path=\"/\" physicalPath=\"" + Folder + "\" /></application></site>" +
                "</sites></system.applicationHost></configuration>");
            // A process-wide setting, one reason parallel runs are disabled.
            Environment.SetEnvironmentVariable("windir", Root);

            // false means no exception when the tree is missing; both trees are cleared so values
            // from an earlier test never carry over.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Melvevio", false);
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Wow6432Node", false);
            Registry.LocalMachine.CreateSubKey(Product + @"\Value").SetValue("ProgFiles", ProgFiles);
            // estate "0", Disable "1" and override "0" are the starting values the tests compare
            // against.
            Registry.LocalMachine.CreateSubKey(Product + @"\Value\EKey").SetValue("estate", "0");
            RegistryKey site = Registry.LocalMachine.CreateSubKey(Product + @"\Value\Sites\1");
            site.SetValue("Disable", "1");
            site.SetValue("override", "0");
        }

        /// <summary>An address on this machine where nothing listens.</summary>
        protected static string ClosedAddress()
        {
            // Port 0 lets the system pick a free port; once the listener stops, nothing listens
            // there and a connection fails.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return "http://127.0.0.1:" + port + "/";
        }

        public virtual void Dispose()
        {
            // Recursive delete of everything the test wrote under the root.
            Directory.Delete(Root, true);
        }
    }
}
