/*
 * Adds a Site panel to the activation page for the CacheRight settings of the site being managed.
 * On the page's first activation it builds the controls, starts the activation part with the
 * product's code, registry key and version, and reads the site's folder, id and two settings
 * through the proxy. Checking either box marks the page changed, so CanApplyChanges turns true;
 * Apply sends both boxes and the site id back, and Cancel reads them again. The two buttons work
 * on the site's rules.cr: one opens an editor whose saves and checks go through the proxy, and the
 * other shows the validation reply in message boxes. The panel is enabled only when a site id is
 * loaded and the product is activated or has trial days left.
 */
using System;
using System.Windows.Forms;
using Microsoft.Web.Management.Server;
using ZenviLio;

namespace CacheRightClient
{
    /// <summary>
    /// The CacheRight page: the site's settings and its rules file beside the activation part. The
    /// site's controls work only while the product is activated or in its trial.
    /// </summary>
    class CacheRightClientPage : P80ActManagerClientPage
    {
        //Client Service
        CacheRightClientProxy _proxy;
        string m_rulespath;
        string m_siteid;
        bool m_bchanged = false;

        private System.Windows.Forms.GroupBox groupBox3;
        private System.Windows.Forms.CheckBox enable_box;
        private System.Windows.Forms.CheckBox override_box;
        private System.Windows.Forms.Button editrules;
        private System.Windows.Forms.Button validaterules;

        /// <summary>
        /// Made by CreateProxy on first use and then kept, so every call from this page goes
        /// through the same proxy object.
        /// </summary>
        CacheRightClientProxy Proxy
        {
            get
            {
                if (_proxy == null)
                {
                    _proxy = (CacheRightClientProxy)CreateProxy(typeof(CacheRightClientProxy));
                }
                return _proxy;
            }
        }

        protected override void OnActivated(bool initialActivation)
        {
            base.OnActivated(initialActivation);
            // Later activations do nothing, so the controls are built and the site is read once.
            // Initialize has to come before LoadSite, which sets the check boxes and groupBox3
            // that Initialize creates.
            if (initialActivation)
            {
                Initialize();
                InitalizeActivation("CR", "SOFTWARE\\Melvevio\\CacheRight", "1.0.0.13", "CacheRight");
                LoadSite();
            }
        }

        public override void Initialize()
        {
            base.Initialize();
            this.groupBox3 = new System.Windows.Forms.GroupBox();
            this.enable_box = new System.Windows.Forms.CheckBox();
            this.override_box = new System.Windows.Forms.CheckBox();
            this.editrules = new System.Windows.Forms.Button();
            this.validaterules = new System.Windows.Forms.Button();
            this.groupBox3.Controls.Add(this.enable_box);
            this.groupBox3.Controls.Add(this.override_box);
            this.groupBox3.Controls.Add(this.editrules);
            this.groupBox3.Controls.Add(this.validaterules);
            this.groupBox3.Location = new System.Drawing.Point(430, 37);
            this.groupBox3.Size = new System.Drawing.Size(300, 140);
            this.groupBox3.Text = "Site";
            // The site's controls stay disabled until a site is loaded.
            this.groupBox3.Enabled = false;
            this.enable_box.Name = "enable_box";
            this.enable_box.Location = new System.Drawing.Point(20, 26);
            this.enable_box.Size = new System.Drawing.Size(260, 24);
            this.enable_box.Text = "Enable CacheRight for this site";
            // Both boxes share one handler, and a change in either sets m_bchanged, including
            // changes that LoadSite makes.
            this.enable_box.CheckedChanged += new EventHandler(settingchanged);
            this.override_box.Name = "override_box";
            this.override_box.Location = new System.Drawing.Point(20, 52);
            this.override_box.Size = new System.Drawing.Size(260, 24);
            this.override_box.Text = "Override";
            this.override_box.CheckedChanged += new EventHandler(settingchanged);
            this.editrules.Name = "editrules";
            this.editrules.Location = new System.Drawing.Point(20, 95);
            this.editrules.Size = new System.Drawing.Size(110, 23);
            this.editrules.Text = "Edit Rules";
            this.editrules.Click += new EventHandler(editrules_click);
            this.validaterules.Name = "validaterules";
            this.validaterules.Location = new System.Drawing.Point(145, 95);
            this.validaterules.Size = new System.Drawing.Size(110, 23);
            this.validaterules.Text = "Validate Rules";
            this.validaterules.Click += new EventHandler(validaterules_click);
            this.Controls.Add(this.groupBox3);
        }

        public override void SetActivateState(bool bstate)
        {
            base.SetActivateState(bstate);
            m_bact = true;
            EnableSite();
        }

        protected override bool ApplyChanges()
        {
            PropertyBag args = new PropertyBag();
            // Sent as "True" or "False" by bool.ToString, unlike the raw "0"/"1" values that
            // LoadSite reads back.
            args.Add(0, enable_box.Checked.ToString());
            args.Add(1, override_box.Checked.ToString());
            args.Add(2, m_siteid);
            Proxy.SaveConfigSettings(args);
            // Clearing the flag keeps CanApplyChanges false until a box changes again.
            m_bchanged = false;
            return true;
        }

        protected override bool CanApplyChanges
        {
            get { return m_bchanged; }
        }

        protected override void CancelChanges()
        {
            // Rereading the server's values puts the boxes back, clears m_bchanged and
            // re-evaluates the panel.
            LoadSite();
        }

        /// <summary>[0] server name, [1] site name: the arguments of the site's calls.</summary>
        PropertyBag SiteArgs()
        {
            PropertyBag args = new PropertyBag();
            args.Add(0, Connection.ServerName);
            args.Add(1, Connection.ConfigurationPath.SiteName);
            return args;
        }

        /// <summary>At site scope, reads the site's folder, id and settings; a null reply leaves the site's controls disabled.</summary>
        void LoadSite()
        {
            // At server scope m_siteid stays null, so EnableSite keeps the panel disabled even
            // when activated.
            if (Connection.ConfigurationPath.PathType != ConfigurationPathType.Site)
            {
                return;
            }
            PropertyBag siteinfo = Proxy.GetSiteInfo(SiteArgs());
            PropertyBag settings = Proxy.GetConfigSettings(SiteArgs());
            if (siteinfo == null || settings == null)
            {
                return;
            }
            // The rules file sits in the site's folder: a reply folder of D:\web gives
            // D:\web\rules.cr, which validaterules_click uses later.
            m_rulespath = (string)siteinfo[0] + "\\rules.cr";
            m_siteid = (string)siteinfo[1];
            // Disable comes back raw, so "0" means enabled.
            enable_box.Checked = (string)settings[0] == "0";
            // Override is checked only for exactly "1"; null or any other text leaves it
            // unchecked.
            override_box.Checked = (string)settings[1] == "1";
            // Setting Checked above fires settingchanged whenever the value actually changes, so
            // the flag has to be cleared after it.
            m_bchanged = false;
            EnableSite();
        }

        void EnableSite()
        {
            // Example: with a loaded site, no activation and m_daysleft 0, the panel is disabled;
            // with 5 days left it is enabled.
            groupBox3.Enabled = m_siteid != null && (m_bact || m_daysleft > 0);
        }

        void settingchanged(object sender, EventArgs e)
        {
            m_bchanged = true;
        }

        void editrules_click(object sender, EventArgs e)
        {
            PropertyBag exists = Proxy.DoesRuleFileExists(SiteArgs());
            if (exists == null)
            {
                return;
            }
            // [0] of the reply is a bool saying whether the site already has its rules file.
            if (!(bool)exists[0])
            {
                DialogResult answer = MessageBox.Show("This site has no rules.cr yet. Do you want to create it from the template?",
                                                      "CacheRight Rules Editor", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (answer == DialogResult.Yes)
                {
                    PropertyBag create = new PropertyBag();
                    create.Add(0, m_rulespath);
                    // answer is always Yes here, since this branch runs only on Yes.
                    create.Add(1, answer);
                    Proxy.CreateRulesFile(create);
                }
            }
            // The rules are fetched whether or not the template was accepted.
            PropertyBag args = SiteArgs();
            args.Add(2, DialogResult.Cancel);
            PropertyBag rules = Proxy.GetRulesFile(args);
            // No file (the template was declined) or no site: there is nothing to edit.
            if (rules == null)
            {
                return;
            }
            // [0] is the text to edit and [1] the path that every save goes back to, captured by
            // the WriteData handler below.
            string path = (string)rules[1];
            DataEditor editor = new DataEditor((string)rules[0]);
            editor.WriteData += delegate(string sdata)
            {
                PropertyBag save = new PropertyBag();
                save.Add(0, path);
                // The server turns bare LF into CRLF; the editor's text may hold CRLF already.
                save.Add(1, sdata.Replace("\r\n", "\n"));
                Proxy.SaveRulesFile(save);
            };
            editor.ValidateData += delegate(string sdata)
            {
                PropertyBag validate = new PropertyBag();
                validate.Add(0, sdata);
                return Proxy.ValidateRulesData(validate);
            };
            // Show is modeless, so this handler returns at once while the editor's events keep
            // calling the proxy later.
            editor.Show();
        }

        void validaterules_click(object sender, EventArgs e)
        {
            PropertyBag args = new PropertyBag();
            // m_rulespath is null until LoadSite has run at site scope.
            args.Add(0, m_rulespath);
            args.Add(1, DialogResult.Cancel);
            PropertyBag ret = Proxy.ValidateRules(args);
            if (ret == null)
            {
                return;
            }
            // Shown as the editor shows it: one line as information, otherwise each error on its own.
            string message = (string)ret[0];
            // Example: a reply "Error, Line: 2, x\r\n" splits into two pieces, so even a single
            // error takes the loop rather than the information box.
            string[] entries = message.Split('\r');
            if (entries.Length == 1)
            {
                MessageBox.Show(message, "CacheRight Rules Syntax Validator", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }
            foreach (string entry in entries)
            {
                // Pieces without "Line", such as the trailing "\n" after the last '\r', are
                // skipped. Trim removes the '\n' that each later piece starts with.
                if (entry.IndexOf("Line") != -1)
                {
                    MessageBox.Show("Compilation error\r\n\r\n" + entry.Trim(), "CacheRight Rules Syntax Validator", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }
    }
}
