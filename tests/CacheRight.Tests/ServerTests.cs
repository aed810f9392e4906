/*
 * Calls each management service method directly, as the host would, packing arguments into a
 * PropertyBag keyed from 0 in argument order and reading results by index. A fresh service object
 * serves every call, so whatever a test expects to carry over, such as activation status, lives
 * outside the instance. The tests cover finding a site in applicationHost.config, reading,
 * creating, saving and validating its rules file, the enable settings, the registry copy helper,
 * licence activation against a local licence server, and the trial countdown.
 */
using System;
using System.IO;
using System.Net;
using System.Windows.Forms;
using CacheRightServer;
using Melvevio.IIS7ConifgUitlRegistry;
using Microsoft.Web.Management.Server;
using Microsoft.Win32;
using Xunit;

namespace CacheRight.Tests
{
    public class ServerTests : TestSite
    {
        const string Site = "Default Web Site";

        /// <summary>
        /// Keys follow argument order: Bag("server", Site) gives 0 → "server" and 1 → the site
        /// name.
        /// </summary>
        static PropertyBag Bag(params object[] values)
        {
            PropertyBag bag = new PropertyBag();
            for (int i = 0; i < values.Length; i++)
                bag.Add(i, values[i]);
            return bag;
        }

        static string Validate(string text)
        {
            // ValidateRulesData takes the rules text itself and returns the report as item 0.
            return (string)new CacheRightServerService().ValidateRulesData(Bag(text))[0];
        }

        [Fact]
        public void GetSiteInfoGivesTheSiteFolderAndId()
        {
            PropertyBag info = new CacheRightServerService().GetSiteInfo(Bag("server", Site));
            // Item 0 is the site's physicalPath from the generated applicationHost.config; item 1
            // is its id.
            Assert.Equal(Folder, info[0]);
            Assert.Equal("1", info[1]);
            // An unknown site gives a null bag, not an empty one.
            Assert.Null(new CacheRightServerService().GetSiteInfo(Bag("server", "No Such Site")));
        }

        [Fact]
        public void GetRulesFileReadsTheFileOrMakesItFromTheTemplate()
        {
            File.WriteAllText(RulesPath, "ExpiresDefault : immediately");
            // Cancel reads the existing file; item 1 is its path, run through GetFullPath before
            // comparing because the returned form may differ.
            PropertyBag rules = new CacheRightServerService().GetRulesFile(Bag("server", Site, DialogResult.Cancel));
            Assert.Equal("ExpiresDefault : immediately", rules[0]);
            Assert.Equal(RulesPath, Path.GetFullPath((string)rules[1]));

            // Yes replaces the existing content with the template, here the built-in text, since
            // the program folder has no rules.cr yet.
            rules = new CacheRightServerService().GetRulesFile(Bag("server", Site, DialogResult.Yes));
            Assert.StartsWith("{ This is a CacheRight rules file", (string)rules[0]);

            // Once the folder named by the ProgFiles registry value holds rules.cr, Yes takes that
            // file as the template.
            File.WriteAllText(Path.Combine(ProgFiles, "rules.cr"), "{ sample }");
            rules = new CacheRightServerService().GetRulesFile(Bag("server", Site, DialogResult.Yes));
            Assert.Equal("{ sample }", rules[0]);
        }

        [Fact]
        public void SaveRulesFileWritesOnlyTheSiteRulesFile()
        {
            string other = Path.Combine(Root, "other.cr");
            // Only the site's own rules path is written, with bare \n endings stored as \r\n; the
            // call naming another path leaves no file.
            new CacheRightServerService().SaveRulesFile(Bag(RulesPath, "a\nb"));
            new CacheRightServerService().SaveRulesFile(Bag(other, "a\nb"));
            Assert.Equal("a\r\nb", File.ReadAllText(RulesPath));
            Assert.False(File.Exists(other));
        }

        [Fact]
        public void SettingsAreReadRawAndSavedInverted()
        {
            PropertyBag settings = new CacheRightServerService().GetConfigSettings(Bag("server", Site));
            // Raw registry strings: Disable "1" and override "0", as TestSite set them.
            Assert.Equal("1", settings[0]);
            Assert.Equal("0", settings[1]);

            // The first "True" is stored inverted as Disable "0", the second as override "1", and
            // the estate value under EKey becomes "1".
            new CacheRightServerService().SaveConfigSettings(Bag("True", "True", "1"));
            RegistryKey site = Registry.LocalMachine.OpenSubKey(Product + @"\Value\Sites\1");
            Assert.Equal("0", site.GetValue("Disable"));
            Assert.Equal("1", site.GetValue("override"));
            // ToString makes the comparison hold whether the value is stored as a string or a
            // number.
            Assert.Equal("1", Registry.LocalMachine.OpenSubKey(Product + @"\Value\EKey").GetValue("estate").ToString());
            // The site key is also written under the Wow6432Node tree, which TestSite clears
            // before each test.
            RegistryKey copy = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\Melvevio\CacheRight\Value\Sites\1");
            Assert.Equal("0", copy.GetValue("Disable"));
        }

        [Fact]
        public void ValidateRulesChecksTheSiteFile()
        {
            new CacheRightServerService().CreateRulesFile(Bag(RulesPath, DialogResult.Yes));
            // A file just made from the template validates clean; any path other than the site's
            // rules file returns null.
            Assert.Equal("No errors found.", new CacheRightServerService().ValidateRules(Bag(RulesPath, DialogResult.Cancel))[0]);
            Assert.Null(new CacheRightServerService().ValidateRules(Bag(Path.Combine(Root, "other.cr"), DialogResult.Cancel)));
        }

        [Fact]
        public void ValidateRulesDataFindsEachKindOfError()
        {
            // Brace comments may span lines, BlockByPath takes nothing after ':', and public or
            // private may follow an expiry.
            Assert.Equal("No errors found.", Validate(
                "{ comment\r\n over lines }\r\nBlockByPath /tmp/* :\r\nExpiresByPath /images/* : 2 months after access private\r\n" +
                "ExpiresByType image/jpeg : 1 day after access\r\nExpiresDefault : immediately public\r\n"));
            // Bare \n endings are accepted; each report line reads "Error, Line: n, message" and
            // ends in \r\n, with lines counted from 1.
            Assert.Equal("Error, Line: 2, only one ExpiresDefault rule is allowed\r\n",
                Validate("ExpiresDefault : immediately\nExpiresDefault : immediately"));
            // Checking goes on after an error, one report per bad line: an unknown rule name, an
            // unknown unit, a missing ':', a word too many, and a comment still open at the end.
            Assert.Equal("Error, Line: 1, unknown rule 'Expires'\r\nError, Line: 2, expected 'immediately' or '<number> <unit> after access'\r\n" +
                "Error, Line: 3, ':' expected\r\nError, Line: 4, unexpected 'later'\r\nError, Line: 5, the comment is not closed with '}'\r\n",
                Validate("Expires : immediately\nExpiresByType image/png : 2 fortnights after access\nBlockByPath /a\n" +
                "ExpiresByPath /a : immediately public later\n{ open"));
        }

        [Fact]
        public void RulesFileIsCreatedOnlyForASite()
        {
            // False at first because TestSite creates the site folder but no rules file.
            Assert.False((bool)new CacheRightServerService().DoesRuleFileExists(Bag("server", Site))[0]);
            new CacheRightServerService().CreateRulesFile(Bag(RulesPath, DialogResult.Yes));
            // Creation for any path but the site's rules file is ignored.
            new CacheRightServerService().CreateRulesFile(Bag(Path.Combine(Root, "other.cr"), DialogResult.Yes));
            Assert.True((bool)new CacheRightServerService().DoesRuleFileExists(Bag("server", Site))[0]);
            Assert.False(File.Exists(Path.Combine(Root, "other.cr")));
        }

        [Fact]
        public void RegistryUtilCopiesAndRemovesKeys()
        {
            RegistryUtil util = new RegistryUtil();
            // The whole subtree is copied, nested keys such as Sites\1 and their values included.
            Assert.True(util.CpyRegfolderFrmTo(Product + @"\Value", @"SOFTWARE\Melvevio\Copy"));
            Assert.Equal("1", Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Melvevio\Copy\Sites\1").GetValue("Disable"));

            // With "false" the call returns true but leaves the key; "True" deletes it, and the
            // later calls fail because the key, or the source key, is missing.
            Assert.True(util.RemoveRegKey(@"SOFTWARE\Melvevio", "Copy", "false"));
            Assert.NotNull(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Melvevio\Copy"));
            Assert.True(util.RemoveRegKey(@"SOFTWARE\Melvevio", "Copy", "True"));
            Assert.Null(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Melvevio\Copy"));
            Assert.False(util.RemoveRegKey(@"SOFTWARE\Melvevio", "Copy", "true"));
            Assert.False(util.CpyRegfolderFrmTo(@"SOFTWARE\Melvevio\Missing", @"SOFTWARE\Melvevio\Copy"));

            // After the first run the event source exists already; failures are still logged.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Root, "eventlog"));
            // MONO_EVENTLOG_TYPE, set just above, keeps Mono's event log in a folder under Root,
            // so creating the source here touches no system log.
            System.Diagnostics.EventLog.CreateEventSource("P80InstallUtil", "Application");
            try
            {
                Assert.False(new RegistryUtil().RemoveRegKey(@"SOFTWARE\Melvevio", "Missing", "false"));
            }
            finally
            {
                // Cleared in finally so later tests use the default event log again.
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", null);
            }
        }

        [Fact]
        public void ActivationIsRefusedByTheLicenceServerAndFailsWithoutOne()
        {
            // Initalize receives the product key path and product strings before any licensing
            // call.
            new CacheRightServerService().Initalize(Bag(Product, "CR", "1.0.0.13", "CacheRight"));
            string address = ClosedAddress();
            HttpListener licenceserver = ActivationServer.LicenceServer.Start(address);
            Registry.LocalMachine.CreateSubKey(Product).SetValue("ActivationAddress", address);
            // A 20-character key of letters and digits passes the format check; ending it with '-'
            // fails it.
            Assert.True((bool)new CacheRightServerService().IsValidLic(Bag("ABCDEFGHIJ0123456789", "a@b.c"))[0]);
            Assert.False((bool)new CacheRightServerService().IsValidLic(Bag("ABCDEFGHIJ012345678-", "a@b.c"))[0]);

            new CacheRightServerService().Activate(Bag("a@b.c", "ABCDEFGHIJ0123456789"));
            // GetActStatus on a new service returns the licence server's refusal code as item 2.
            Assert.Equal(ActivationServer.LicenceServer.Refused, new CacheRightServerService().GetActStatus()[2]);
            licenceserver.Close();

            Registry.LocalMachine.CreateSubKey(Product).SetValue("ActivationAddress", ClosedAddress());
            new CacheRightServerService().Activate(Bag("a@b.c", "ABCDEFGHIJ0123456789"));
            // With nothing listening, item 2 holds a different code, 0xF002.
            Assert.Equal(0xF002, new CacheRightServerService().GetActStatus()[2]);

            new CacheRightServerService().SaveActData();
            // Saving after failed activations leaves the product not activated.
            Assert.False((bool)new CacheRightServerService().IsActivatedState()[0]);
        }

        [Fact]
        public void TrialRunsThirtyDaysFromTheInstallDate()
        {
            new CacheRightServerService().Initalize(Bag(Product, "CR", "1.0.0.13", "CacheRight"));
            // Without an InstallDate value, item 0 is false and item 1 is 0.
            PropertyBag trial = new CacheRightServerService().IsExpired();
            Assert.False((bool)trial[0]);
            Assert.Equal(0, trial[1]);

            Registry.LocalMachine.CreateSubKey(Product).SetValue("InstallDate", DateTime.Today.AddDays(-10).ToString("yyyy-MM-dd"));
            trial = new CacheRightServerService().IsExpired();
            Assert.True((bool)trial[0]);
            // Item 1 counts down from 30: an install 10 days ago gives 30 − 10 = 20, and item 0 is
            // now true.
            Assert.Equal(20, trial[1]);
        }
    }
}
