/*
 * Activation page for the management UI: it lays out a Status box and an Activation box, asks the
 * server module whether the product is activated and how many trial days remain, and drives
 * activation from an e-mail address and a 20-character license key. Initialize builds the controls
 * and must run before InitalizeActivation, which fills them from the server. Typing an e-mail-like
 * address unlocks the key box and tries the clipboard; a key the server accepts unlocks the
 * Activate button. A click starts the activation request and a status query on separate threads,
 * and the status result picks the message shown in errordata.
 */
using System;
using Microsoft.Web.Management.Client.Win32;
using Microsoft.Web.Management.Server;
using System.Windows.Forms;
using System.Threading;

namespace ZenviLio
{
    public class P80ActManagerClientPage : ModuleDialogPage
    {
        //Client Service
        P80ActManagerClientProxy _serviceProxy;
        /// <summary>
        /// Set by InitalizeActivation from the server's IsActivatedState answer; stays false when
        /// that answer is null or empty.
        /// </summary>
        public bool m_bact = false;
        /// <summary>
        /// Trial days from IsExpired: 0 when the trial is reported over, the server's count
        /// otherwise, and left at 0 when IsExpired gives no two-item result.
        /// </summary>
        public int m_daysleft = 0;
        /// <summary>
        /// Threads started by activate_click for the activation request and the status query; each
        /// click replaces both, and nothing joins them.
        /// </summary>
        Thread m_actcall;
        Thread m_getcall;

        //Activation result codes
        public class GDefines
        {
            /// <summary>
            /// Result codes read from slot 2 of the GetActStatus result; zero means success, and
            /// Initiate_getstatus sorts the failure codes into three messages.
            /// </summary>
            public const int DEF_ACT_SUCCESS = 0x0;
            public const int DEF_ACT_GETHTTP_FAIL = 0xF001;
            public const int DEF_ACT_OPENREQ_FAIL = 0xF002;
            public const int DEF_ACT_ADDHEADERS_FAIL = 0xF003;
            public const int DEF_ACT_SENDREQ_FAIL = 0xF004;
            public const int DEF_ACT_GENERALREQ_FAIL = 0xF005;
            public const int DEF_ACT_READDATA_FAIL = 0xF006;
            public const int DEF_ACT_ENDREQ_FAIL = 0xF007;
        }
        /// <summary>
        /// Controls are created in Initialize, not in a constructor, so they are null until that
        /// method has run.
        /// </summary>
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label errordata;
        private System.Windows.Forms.Button activate;
        private System.Windows.Forms.TextBox License_box;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TextBox email_box;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.Label ACT_TRIAL_DAYS;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.Label ACT_STATUS;
        private System.Windows.Forms.Label label3;
        //====================

        protected override bool ApplyChanges()
        {
            // Nothing on this page is edited and saved; with CanApplyChanges always false there is
            // nothing to apply, and ApplyChanges simply reports success.
            return true;
        }

        protected override bool CanApplyChanges
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// No pending edits exist, so cancelling has nothing to undo.
        /// </summary>
        protected override void CancelChanges()
        {
        }
        public P80ActManagerClientProxy ServiceProxy
        {
            // This creates a proxy to call stuffs in the server module
            get
            {
                // Created on first use and cached, so every server call from this page goes
                // through one proxy instance.
                if (_serviceProxy == null)
                {
                    _serviceProxy = (P80ActManagerClientProxy)CreateProxy(typeof(P80ActManagerClientProxy));
                }
                return _serviceProxy;
            }
        }
        /// <summary>
        /// Builds and positions all controls; virtual so a derived page can add its own. It must
        /// run before InitalizeActivation, which writes to ACT_TRIAL_DAYS and the status labels.
        /// </summary>
        public virtual void Initialize()
        {
            //
            // SECTION I: Activation
            //
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.errordata = new System.Windows.Forms.Label();
            this.activate = new System.Windows.Forms.Button();
            this.License_box = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.email_box = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.label3 = new System.Windows.Forms.Label();
            this.ACT_STATUS = new System.Windows.Forms.Label();
            this.label5 = new System.Windows.Forms.Label();
            this.ACT_TRIAL_DAYS = new System.Windows.Forms.Label();
            this.groupBox1.Controls.Add(this.activate);
            this.groupBox1.Controls.Add(this.License_box);
            this.groupBox1.Controls.Add(this.label2);
            this.groupBox1.Controls.Add(this.email_box);
            this.groupBox1.Controls.Add(this.label1);
            // The Status box spans y 37 to 125, so the Activation box starts just below it at 131.
            this.groupBox1.Location = new System.Drawing.Point(12, 131);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(397, 218);
            this.groupBox1.TabIndex = 0;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Activation";
            // 
            // errordata
            // 
            // Below the activation box, which would hide it; SetActivateState(true) moves it up.
            this.errordata.Location = new System.Drawing.Point(12, 355);
            this.errordata.Name = "errordata";
            this.errordata.Size = new System.Drawing.Size(397, 100);
            this.errordata.TabIndex = 5;
            // 
            // activate
            // 
            this.activate.Location = new System.Drawing.Point(40, 175);
            this.activate.Name = "activate";
            this.activate.Size = new System.Drawing.Size(75, 23);
            this.activate.TabIndex = 4;
            this.activate.Text = "Activate";
            this.activate.UseVisualStyleBackColor = true;
            this.activate.Click += new System.EventHandler(this.activate_click);

            // Starts disabled until a key passes the server's IsValidLic check in checkvalidlic or
            // CheckClipboard.
            this.activate.Enabled = false;
            
            // 
            // License_box
            // 
            this.License_box.Location = new System.Drawing.Point(40, 138);
            this.License_box.Name = "License_box";
            this.License_box.Size = new System.Drawing.Size(302, 20);
            this.License_box.TabIndex = 3;
            // Each edit re-runs the key check; the box stays disabled until emailchanged sees an
            // address containing '@' and '.'.
            this.License_box.TextChanged +=new EventHandler(LicChanged);
            this.License_box.Enabled = false;
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(37, 105);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(256, 30);
            this.label2.TabIndex = 2;
            this.label2.Text = "Enter the license key that you received when you purchased the software.";
            // 
            // email_box
            // 
            this.email_box.Location = new System.Drawing.Point(40, 59);
            this.email_box.Name = "email_box";
            this.email_box.Size = new System.Drawing.Size(302, 20);
            this.email_box.TabIndex = 1;
            this.email_box.TextChanged += new EventHandler(emailchanged);
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(37, 26);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(256, 30);
            this.label1.TabIndex = 0;
            this.label1.Text = "Enter the e-mail address that you provided when you purchased the software.";
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.ACT_TRIAL_DAYS);
            this.groupBox2.Controls.Add(this.label5);
            this.groupBox2.Controls.Add(this.ACT_STATUS);
            this.groupBox2.Controls.Add(this.label3);
            this.groupBox2.Location = new System.Drawing.Point(12, 37);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(397, 88);
            this.groupBox2.TabIndex = 1;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Status";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(37, 26);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(88, 13);
            this.label3.TabIndex = 0;
            this.label3.Text = "Activation status:";
            // 
            // ACT_STATUS
            // 
            this.ACT_STATUS.AutoSize = true;
            this.ACT_STATUS.Location = new System.Drawing.Point(131, 26);
            this.ACT_STATUS.Name = "ACT_STATUS";
            this.ACT_STATUS.Size = new System.Drawing.Size(35, 13);
            this.ACT_STATUS.TabIndex = 1;
            // Placeholder text; SetActivateState or SetUnActivatedState replaces it once
            // IsActivatedState returns at least one item.
            this.ACT_STATUS.Text = "label4";
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(37, 55);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(131, 13);
            this.label5.TabIndex = 2;
            this.label5.Text = "Number of days left in trial:";
            // 
            // ACT_TRIAL_DAYS
            // 
            this.ACT_TRIAL_DAYS.AutoSize = true;
            this.ACT_TRIAL_DAYS.Location = new System.Drawing.Point(174, 55);
            this.ACT_TRIAL_DAYS.Name = "ACT_TRIAL_DAYS";
            this.ACT_TRIAL_DAYS.Size = new System.Drawing.Size(35, 13);
            this.ACT_TRIAL_DAYS.TabIndex = 3;
            // Placeholder replaced by InitalizeActivation only when IsExpired returns exactly two
            // items.
            this.ACT_TRIAL_DAYS.Text = "label6";         
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.errordata);
        }


        /// <summary>
        /// Sends the four setup values in slot order path, code, version, title, which differs from
        /// the parameter order, then reads activation and trial state from the server and updates
        /// the labels.
        /// </summary>
        public void InitalizeActivation(string scode,string spath,string sversion,string stitle)
        {
            PropertyBag propertyBag = new PropertyBag();
            propertyBag.Add(0, spath);
            propertyBag.Add(1, scode);
            propertyBag.Add(2, sversion);
            propertyBag.Add(3, stitle);
            ServiceProxy.Initalize(propertyBag);

            PropertyBag bret = null;
            
            //Check Act/Trial
            bret = ServiceProxy.IsActivatedState();
            // A null answer ends the method here, so the trial check is skipped as well and both
            // labels keep their placeholders.
            if (bret == null)
            {
                return;
            }
            if (bret.Count >= 1)
            {
                // Slot 0 goes through ToString and Convert.ToBoolean, so either a bool or the text
                // "True"/"False" works; any other text throws FormatException.
                string sret = (bret[0]).ToString();
                if (System.Convert.ToBoolean(sret) == true)
                {
                    // Passing false also hides errordata, which SetActivateState(true) instead
                    // moves into the Activation box's place.
                    this.SetActivateState(false);  //Hide Activate btn
                    m_bact = true;
                }
                else
                {
                    m_bact = false;
                    this.SetUnActivatedState();
                }
            }

            bret = ServiceProxy.IsExpired();
            if (bret != null)
            {
                // Expected shape is slot 0 a bool and slot 1 a boxed Int32: {true, 12} gives
                // m_daysleft 12 shown in green, while {false, 12} gives 0 in red. Any other count
                // leaves the label unchanged.
                if (bret.Count == 2)
                {
                    //trial is expired
                    if ((bool)bret[0] == false)
                    {
                        m_daysleft = 0;
                        ACT_TRIAL_DAYS.Text = "0";

                        this.ACT_TRIAL_DAYS.ForeColor = System.Drawing.Color.Red;
                    }
                    else
                    {
                        m_daysleft = (Int32)(bret[1]);
                        ACT_TRIAL_DAYS.Text = (bret[1]).ToString();
                        this.ACT_TRIAL_DAYS.ForeColor = System.Drawing.Color.Green;
                    }
                }
            }
        }
        //Event Handlers
        //====================
        private void activate_click(object sender, EventArgs e)
        {
            
            //Handle Click event for activate button
            //Disable activate button
            this.activate.Enabled = false;
            this.errordata.Text = "";

            // The status query and the activation run on their own threads, started in that order,
            // so the server calls do not block the page and this handler returns at once.
            m_getcall = new System.Threading.Thread(new System.Threading.ThreadStart(Initiate_getstatus));
            m_getcall.Start();
            
            //Initiate activation
            m_actcall = new System.Threading.Thread(new System.Threading.ThreadStart(Initate_activate));
            m_actcall.Start();
        }
        //Worker Thread Functions
        //====================
        void Initiate_getstatus()
        {
            PropertyBag bret = new PropertyBag();
            // The button is re-enabled before the result is known, so another attempt is possible
            // after any failure; on success SetActivateState(true) hides the whole Activation box.
            activate.Enabled = true;
            bret = ServiceProxy.GetActStatus();
            
            // Success needs a non-null result of exactly four items with DEF_ACT_SUCCESS in slot
            // 2; the null test comes first, so the cast never sees a null bag. The server is then
            // told to save the activation data before the page switches to its activated layout.
            if (bret != null && bret.Count == 4 && ((Int32)bret[2]) == GDefines.DEF_ACT_SUCCESS)
            {
                ServiceProxy.SaveActData();
                
                SetActivateState(true);
                this.errordata.Text = "Product activation is complete. \r\n"+
                                      "\r\nThank you for choosing Melvevio!";
                this.errordata.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
                this.errordata.ForeColor = System.Drawing.Color.Green;
                return;
            }
            // A null status shows no message at all; errordata stays empty from the click handler.
            if (bret == null)
            {
                return;
            }
            // Here the result is non-null but not a four-item success; slot 2 alone chooses the
            // message.
            switch ((Int32)bret[2])
            {
                // Failures while getting or opening the connection are reported as no Internet
                // access.
                case GDefines.DEF_ACT_GETHTTP_FAIL:
                case GDefines.DEF_ACT_OPENREQ_FAIL:
                    this.errordata.Text = "There was an error during your activation.\r\n"+
                                          "\r\nYour computer is not currently connected to the Internet.\r\n"+
                                          "\r\nPlease check your network settings to confirm Internet connection, select Go Back option below, and try to activate the product again.";
                    this.errordata.ForeColor = System.Drawing.Color.Red;
                    break;

                // Failures after the request is opened are reported as the product's web site
                // being unreachable while the Internet is reachable.
                case GDefines.DEF_ACT_ADDHEADERS_FAIL:
                case GDefines.DEF_ACT_SENDREQ_FAIL:
                case GDefines.DEF_ACT_GENERALREQ_FAIL:
                case GDefines.DEF_ACT_READDATA_FAIL:
                case GDefines.DEF_ACT_ENDREQ_FAIL:
                    this.errordata.Text = "There was an error during your activation.\r\n"+
                                          "\r\nYour computer is connected to the Internet, but Melvevio Software's Web site (https://www.vendor.example) is not available.\r\n" +
                                          "\r\nPlease review the Activation Help for more information, and contact Melvevio Software at support@vendor.example for assistance.";
                    this.errordata.ForeColor = System.Drawing.Color.Red;
                    break;

                // Every other code lands here, including DEF_ACT_SUCCESS when the result does not
                // have four items.
                default:
                    this.errordata.Text = "There was an error during your activation.\r\n"+
                                          "\r\nYour computer is connected to the Internet and has successfully reached Melvevio Software's Web site (https://www.vendor.example), but your activation was not valid and/or successful.\r\n"+
                                          "\r\nPlease review the Activation Help for more information, and contact Melvevio Software at support@vendor.example for assistance.";
                    this.errordata.ForeColor = System.Drawing.Color.Red;
                    break;
            }
        }
        /// <summary>
        /// Shows the Activation box and the trial labels again; errordata is left as it is.
        /// </summary>
        void SetUnActivatedState()
        {
            this.ACT_STATUS.Text = "Not Activated";
            this.ACT_STATUS.ForeColor = System.Drawing.Color.Red;
            this.groupBox1.Show();
            this.label5.Show();
            this.ACT_TRIAL_DAYS.Show();
        }

        /// <summary>
        /// Switches the Status box to Activated and hides the activation inputs and trial days.
        /// With bstate true, errordata moves to 12,131, the spot the hidden Activation box used, so
        /// the success message shows; with false it is hidden.
        /// </summary>
        public virtual void SetActivateState(bool bstate)
        {
            this.ACT_STATUS.Text = "Activated";
            this.ACT_STATUS.ForeColor = System.Drawing.Color.Green;
            this.groupBox1.Hide();
            this.label5.Hide();
            this.ACT_TRIAL_DAYS.Hide();
            if (bstate == true)
            {
                this.errordata.Location = new System.Drawing.Point(12, 131);
            }
            else
            {
                this.errordata.Hide();
            }
        }


        /// <summary>
        /// Sends the e-mail in slot 0 and the key in slot 1, the reverse of the IsValidLic order.
        /// The result is not read; Initiate_getstatus learns the outcome through GetActStatus.
        /// </summary>
        void Initate_activate()
        {
            PropertyBag bret = new PropertyBag();
            bret.Add(0, email_box.Text);
            bret.Add(1, License_box.Text);
            ServiceProxy.Activate(bret);
            
        }

        void LicChanged(object sender, EventArgs e)
        {
            checkvalidlic();
        }
        void checkvalidlic()
        {
            
            PropertyBag bret;
            PropertyBag args = new PropertyBag();
            // Only a 20-character key is sent to the server; at any other length no call is made
            // and the button keeps its current state. The key goes in slot 0 and the e-mail in
            // slot 1.
            if (this.License_box.Text.Length == 20)
            {
                args.Add(0, this.License_box.Text);
                args.Add(1, this.email_box.Text);

                bret = ServiceProxy.IsValidLic(args);
                if (bret != null)
                {
                    if (bret.Count == 1)
                    {
                        // Only a single-item true answer enables Activate; false, null or another
                        // count change nothing.
                        if ((bool)bret[0])
                        {
                            this.activate.Enabled = true;
                        }
                    }
                }
            }
        }
        void emailchanged(object sender, EventArgs e)
        {
        
            if (email_box.Text.Contains("@") && email_box.Text.Contains("."))
            {
                //lic box
                this.License_box.Enabled = true;
                CheckClipboard();
            }
            else
            {
                // Disabling the key box keeps its text and does not disable Activate.
                this.License_box.Enabled = false;
            }
        }
        /// <summary>
        /// Fills the key from the clipboard when it holds text of exactly 20 characters. A key the
        /// server accepts for the current e-mail is pasted and locked; a rejected one clears the
        /// box and disables Activate. Setting License_box.Text raises TextChanged, so checkvalidlic
        /// runs again on the new text.
        /// </summary>
        void CheckClipboard()
        {
            PropertyBag args = new PropertyBag();
            PropertyBag bret;
            IDataObject iData = Clipboard.GetDataObject();
            // GetDataObject gives null while the clipboard is empty.
            if (iData != null && iData.GetDataPresent(DataFormats.Text))
            {
                String cb2license = (String)iData.GetData(DataFormats.Text);
                // Clipboard text of any other length is ignored, and the key box is left
                // untouched.
                if (cb2license.Length == 20)
                {
                    args.Add(0, cb2license);
                    args.Add(1, this.email_box.Text);

                    bret = ServiceProxy.IsValidLic(args);
                    if (bret != null && bret.Count == 1 && (bool)bret[0])
                    {
                        this.License_box.Text = cb2license;
                        this.License_box.Enabled = false;
                        this.activate.Enabled = true;
                    }
                    else
                    {
                        this.License_box.Text = "";
                        this.activate.Enabled = false;
                    }
                }
            }
        }
        //====================

    }
}
