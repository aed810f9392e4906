/*
 * Drives the management page and its editor windows as the IIS Manager host would, on a real
 * WinForms window, against the site and registry that TestSite builds for each test. ShowPage
 * creates and activates the page at server or site scope, and Find fetches any control by name
 * anywhere below a parent. Answer arms a timer that clicks a button in the next modal dialog, so
 * it must be called before the action that opens the dialog, because ShowDialog blocks that line.
 * Dispose closes the forms still open before the base removes the files.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Windows.Forms;
using CacheRightClient;
using InetMgr;
using Microsoft.Web.Management.Client;
using Microsoft.Web.Management.Client.Win32;
using Microsoft.Web.Management.Server;
using Microsoft.Win32;
using Xunit;

namespace CacheRight.Tests
{
    public class ClientTests : TestSite
    {
        const string Site = "Default Web Site";
        /// <summary>
        /// One window per test instance; xUnit builds a new instance for each test, so pages are
        /// never shared between tests.
        /// </summary>
        Form window = new Form();

        /// <summary>The page as the host shows it, for the site or, with no site, for the server.</summary>
        ModuleDialogPage ShowPage(string site)
        {
            // A null site selects server scope, where the activation page is tested; any other
            // value opens that site.
            ManagementConfigurationPath path = new ManagementConfigurationPath(site == null ? ConfigurationPathType.Server : ConfigurationPathType.Site, site);
            ModuleDialogPage page = new Host(new Connection("server", path)).CreatePage();
            window.Controls.Add(page);
            // Showing the window creates the control handles, and OnActivated(true) is the call
            // the host makes when the page opens; tests read controls only after both.
            window.Show();
            ((IModulePage)page).OnActivated(true);
            return page;
        }

        static T Find<T>(Control parent, string name) where T : Control
        {
            // Searches all descendants; a missing name throws on the [0] index instead of
            // returning null.
            return (T)parent.Controls.Find(name, true)[0];
        }

        /// <summary>Clicks the named button of the next modal dialog, such as a message box, once it shows.</summary>
        static void Answer(string button)
        {
            // A WinForms timer ticks on the UI thread, so it keeps firing inside the modal
            // dialog's own message loop while ShowDialog blocks the test.
            Timer timer = new Timer();
            timer.Interval = 50;
            timer.Tick += delegate
            {
                foreach (Form form in Application.OpenForms)
                    foreach (Control control in form.Controls)
                        if (form.Modal && control is Button && control.Text.Replace("&", "") == button)
                        {
                            // Stopped before the click, so a dialog opened by that click is not
                            // answered by the same timer.
                            timer.Stop();
                            ((Button)control).PerformClick();
                            return;
                        }
            };
            timer.Start();
        }

        [Fact]
        public void PageIsRegisteredThreeTimesWithItsIcon()
        {
            Host host = new Host(new Connection("server", new ManagementConfigurationPath(ConfigurationPathType.Server, null)));
            Assert.Equal(3, host.Pages.Count);
            // All three registrations are the very same page-info object.
            Assert.All(host.Pages, p => Assert.Same(host.Pages[0], p));
            Assert.Equal("CacheRight", host.Pages[0].Title);
            Assert.NotNull(host.Pages[0].SmallImage);
        }

        [Fact]
        public void PageIsEnabledAtServerAndSiteScopeOnly()
        {
            Assert.NotNull(new Host(new Connection("server", new ManagementConfigurationPath(ConfigurationPathType.Server, null))).CreatePage());
            Assert.NotNull(new Host(new Connection("server", new ManagementConfigurationPath(ConfigurationPathType.Site, Site))).CreatePage());
            // Application scope gets no page: CreatePage returns null there.
            Assert.Null(new Host(new Connection("server", new ManagementConfigurationPath(ConfigurationPathType.Application, Site))).CreatePage());
        }

        [Fact]
        public void SiteSettingsAreLoadedAndSavedInTheTrial()
        {
            // An install date of today starts the trial, which enables the site controls.
            Registry.LocalMachine.CreateSubKey(Product).SetValue("InstallDate", DateTime.Today.ToString("yyyy-MM-dd"));
            ModuleDialogPage page = ShowPage(Site);
            CheckBox enable = Find<CheckBox>(page, "enable_box");
            Assert.True(enable.Enabled);
            // Unchecked because TestSite stores Disable = "1" for site 1.
            Assert.False(enable.Checked);

            enable.Checked = true;
            // Apply is the only button in the page's single FlowLayoutPanel; Single throws if that
            // layout changes.
            page.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().Single(b => b.Text == "Apply").PerformClick();
            // A checked box is saved as Disable = "0": the registry value is the inverse of the
            // box.
            Assert.Equal("0", Registry.LocalMachine.OpenSubKey(Product + @"\Value\Sites\1").GetValue("Disable"));
        }

        [Fact]
        public void SiteControlsStayDisabledWithoutTrialOrActivation()
        {
            // No InstallDate and no activation, so the box stays disabled.
            Assert.False(Find<CheckBox>(ShowPage(Site), "enable_box").Enabled);
        }

        [Fact]
        public void EditorSavesAndValidatesThroughThePage()
        {
            Registry.LocalMachine.CreateSubKey(Product).SetValue("InstallDate", DateTime.Today.ToString("yyyy-MM-dd"));
            ModuleDialogPage page = ShowPage(Site);
            // Armed before the click, because the page asks a question first; answering Yes makes
            // the editor open with the template text the next assertion checks.
            Answer("Yes");
            Find<Button>(page, "editrules").PerformClick();
            DataEditor editor = Application.OpenForms.OfType<DataEditor>().Single();
            Assert.StartsWith("{ This is a CacheRight rules file", editor.EditText);

            editor.EditText = "ExpiresDefault : immediately\r\nExpiresDefault : 1 day after access";
            editor.SaveData();
            Assert.Equal("ExpiresDefault : immediately\r\nExpiresDefault : 1 day after access", File.ReadAllText(RulesPath));

            Answer("OK");
            editor.Menu.MenuItems[0].MenuItems[3].PerformClick();
            Assert.Equal(editor.EditText.IndexOf("ExpiresDefault : 1"), editor.Controls.OfType<RichTextBox>().Single().SelectionStart);
        }

        [Fact]
        public void FindNextSelectsEachMatchInTurn()
        {
            DataEditor editor = new DataEditor("abc abc");
            editor.Show();
            // The first item of the second menu opens the find dialog, which is then found among
            // the open forms.
            editor.Menu.MenuItems[1].MenuItems[0].PerformClick();
            FindDlg find = Application.OpenForms.OfType<FindDlg>().Single();
            Find<TextBox>(find, "findtext").Text = "abc";
            RichTextBox text = editor.Controls.OfType<RichTextBox>().Single();
            Find<Button>(find, "btn_findnext").PerformClick();
            Assert.Equal(0, text.SelectionStart);
            // F3 in the text box, as the keyboard hands it on.
            Message f3 = Message.Create(text.Handle, 0x100, (IntPtr)Keys.F3, IntPtr.Zero);
            // ProcessKeyMessage is not public, so reflection calls it; the key-down message passes
            // through the control's key handling, where F3 repeats the search after the current
            // selection.
            typeof(Control).GetMethod("ProcessKeyMessage", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(text, new object[] { f3 });
            // The second "abc" starts at index 4.
            Assert.Equal(4, text.SelectionStart);
            // No match remains after index 4, so a message box reports it; OK closes it and the
            // selection stays where it was.
            Answer("OK");
            Find<Button>(find, "btn_findnext").PerformClick();
            Assert.Equal(4, text.SelectionStart);
        }

        [Fact]
        public void ActivationPageSaysWhyActivationFailed()
        {
            // The listener takes a free loopback port, and the registry value points activation at
            // it.
            string address = ClosedAddress();
            HttpListener licenceserver = ActivationServer.LicenceServer.Start(address);
            Registry.LocalMachine.CreateSubKey(Product).SetValue("ActivationAddress", address);
            ModuleDialogPage page = ShowPage(null);
            Find<TextBox>(page, "email_box").Text = "a@b.c";
            Find<TextBox>(page, "License_box").Text = "ABCDEFGHIJ0123456789";
            Assert.Contains("not valid", Activate(page));

            // With the listener closed the same request cannot connect, and the page reports that
            // differently.
            licenceserver.Close();
            Assert.Contains("not currently connected", Activate(page));
        }

        static string Activate(ModuleDialogPage page)
        {
            Label errordata = Find<Label>(page, "errordata");
            Find<Button>(page, "activate").PerformClick();
            // Waits at most 600 × 100 ms = 60 s while pumping the message queue; the click must
            // empty the label first, since text left from an earlier call ends the wait at once.
            for (int i = 0; i < 600 && errordata.Text == ""; i++)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(100);
            }
            return errordata.Text;
        }

        public override void Dispose()
        {
            // ToList copies the collection first, because disposing a form removes it from
            // OpenForms during the loop.
            foreach (Form form in Application.OpenForms.OfType<Form>().ToList())
                form.Dispose();
            base.Dispose();
        }
    }
}
