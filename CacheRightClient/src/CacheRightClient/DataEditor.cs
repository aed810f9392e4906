/*
 * A Windows Forms editor window shows text in a docked RichTextBox, with File and Edit menus built
 * in code by the constructor. Saving and validation hand the text out through the WriteData and
 * ValidateData events, and the code invokes both directly, so each needs a handler before its menu
 * item is used. Validation messages that name a line are turned into selections of that line's
 * text, in order through the document. Text changes set a flag that makes closing ask whether to
 * save. Find opens a FindDlg over the same text box, and F3 forwards to its find-next.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using System.Data;

namespace CacheRightClient
{
    public class DataEditor : System.Windows.Forms.Form
    {
        /// <summary>
        /// Offset where the next highlight search starts. OnValidate resets it to 0, and each
        /// highlight moves it past the match, so two errors on identical lines select successive
        /// occurrences rather than the same one twice.
        /// </summary>
        private int m_start = 0;
        /// <summary>
        /// Last result of RichTextBox.Find. Once a search fails it holds -1, and FindText stops
        /// searching until OnValidate resets it.
        /// </summary>
        private int m_IndexofSearchText = 0;
        private Thread m_finddlg;
        FindDlg _fd;

        private System.Windows.Forms.RichTextBox richtxtbox;
        private System.Windows.Forms.MainMenu mainMenu;
        /// <summary>
        /// Set whenever the text box's Modified value changes; OnClosing prompts only while it is
        /// true.
        /// </summary>
        private bool bDataChange = false;
        private System.ComponentModel.IContainer components = null;

        //custom the write data handler
        public delegate void WriteDataEventHandler(string sdata);
        /// <summary>
        /// Receives the whole editor text when the user saves.
        /// </summary>
        public event WriteDataEventHandler WriteData;

        //custom the validate data handler
        public delegate Microsoft.Web.Management.Server.PropertyBag ValidateDataEventHandler(string sdata);
        /// <summary>
        /// Returns a bag whose first entry, if any, is the validator's message text.
        /// </summary>
        public event ValidateDataEventHandler ValidateData;

        public class DEEventArgs : EventArgs
        {
            public string m_data;

            public DEEventArgs()
            {
            }
        }

        #region Constructor
        public DataEditor(string edata)
        {
            InitializeComponent();
            // The items appear in array order: Save, Exit, a separator (the "-" text), then
            // Validate.
            MenuItem menuItemValidate = new MenuItem("Vali&date", new EventHandler(OnValidate), Shortcut.CtrlD);

            MenuItem menuItem = new MenuItem();
            menuItem.Text = "-";

            MenuItem menuItemSave = new MenuItem("&Save", new EventHandler(OnSave), Shortcut.CtrlS);
            MenuItem menuItemExit = new MenuItem("E&xit", new EventHandler(OnExit));

            MenuItem[] mainMenuFileItems = new MenuItem[] { menuItemSave, menuItemExit , menuItem , menuItemValidate};
            MenuItem mainMenuItemFile = new MenuItem("&File", mainMenuFileItems);
            MenuItem mainMenuItemEditFind = new MenuItem("Find...", new EventHandler(OnFind), Shortcut.CtrlF);

            MenuItem[] mainMenuEditItems = new MenuItem[] { mainMenuItemEditFind };
            MenuItem mainMenuEditItem = new MenuItem("&Edit", mainMenuEditItems);
            
            MenuItem[] mainMenuItems = new MenuItem[] { mainMenuItemFile, mainMenuEditItem };
            mainMenu = new MainMenu(mainMenuItems);

            richtxtbox = new RichTextBox();
            richtxtbox.HideSelection = false;
            richtxtbox.ModifiedChanged += new EventHandler(OnRichtxtboxModifiedChanged);
            richtxtbox.Dock = DockStyle.Fill;
            Controls.Add(richtxtbox);
            EditText = edata;
            Menu = mainMenu;
        }
        #endregion

        #region Menu Event
        private void OnValidate(Object obj, EventArgs e)
        {
            m_start = 0;
            m_IndexofSearchText = 0;

            Microsoft.Web.Management.Server.PropertyBag propertybag = ValidateData(EditText);
            // An empty bag means there is nothing to report.
            if (propertybag.Count == 0)
            {
                return;
            }

            string message = (string)propertybag[0];
            // A message with no '\r' is treated as a plain notice; a multi-part message is scanned
            // for parts that name a line.
            string[] messages = message.Split('\r');
            if (messages.Length == 1)
            {
                MessageBox.Show(message, "CacheRight Rules Syntax Validator", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }
            
            foreach (string strerr in messages)
            {
                if (strerr.IndexOf("Line") != -1)
                {
                    string[] words = strerr.Split(',');
                    // The number comes from the second comma-separated field, starting at
                    // character 7, and must be an integer or Convert.ToInt32 throws. For example,
                    // a reported 12 becomes index 11 after the decrement below.
                    int iline = Convert.ToInt32(words[1].Substring(7));
                    // The validator counts lines from 1; HighLightText indexes an array from 0.
                    HighLightText(--iline);
                    MessageBox.Show("Compilation error\r\n\r\n" + strerr, "CacheRight Rules Syntax Validator", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        private void OnFind(Object obj, EventArgs e)
        {
            // Each Find creates a new dialog and replaces _fd, which F3 and closing then use.
            _fd = new FindDlg(ref richtxtbox);
            // Shown modeless, so the editor stays usable while the dialog is open.
            _fd.Show(this.Owner);
        }
        private void OnSave(Object obj, EventArgs e)
        {
            SaveData();
        }

        private void OnExit(Object obj, EventArgs e)
        {
            this.Close();
        }

        private void OnRichtxtboxModifiedChanged(object sender, EventArgs e)
        {
            bDataChange = true;        
        }

        /// <summary>
        /// Save writes the text and lets the close go on, Don't Save closes without writing, and
        /// Cancel sets e.Cancel so the window stays open.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (bDataChange)
            {
                DialogResult result = MessagePrompt();
                switch (result)
                {
                    case DialogResult.Yes:
                        SaveData();
                        break;
                    case DialogResult.No:
                        break;
                    case DialogResult.Cancel:
                        e.Cancel = true;
                        break;
                    default:
                        break;
                }
            }
            base.OnClosing(e);
        }
        #endregion

        #region Public Members
        /// <summary>
        /// Hands the current text to the WriteData handler and marks the box unmodified.
        /// </summary>
        public void SaveData()
        {
            bDataChange = false;
            richtxtbox.Modified = false;
            WriteData(EditText);
        }

        /// <summary>
        /// Builds a small fixed-size modal form in place of a MessageBox so the buttons can read
        /// Save, Don't Save and Cancel. Each button's DialogResult closes the form and becomes the
        /// return value. Closing it from the title bar also yields Cancel.
        /// </summary>
        public DialogResult MessagePrompt()
        {

            Form myMsgPrompt = new Form();
            myMsgPrompt.SizeGripStyle = SizeGripStyle.Hide;
            myMsgPrompt.FormBorderStyle = FormBorderStyle.FixedSingle;
            myMsgPrompt.ShowIcon = false;
            myMsgPrompt.MinimizeBox = false;
            myMsgPrompt.MaximizeBox = false;

            Button button = new Button();
            Button button1 = new Button();
            Button button2 = new Button();
            Label label = new Label();

            PictureBox pictureBox1 = new PictureBox();
            
            pictureBox1.Location = new Point(13, 10);
            pictureBox1.Name = "pb1";
            pictureBox1.Size = new System.Drawing.Size(SystemIcons.Warning.Width, SystemIcons.Warning.Height);
            pictureBox1.SizeMode = PictureBoxSizeMode.CenterImage;
            pictureBox1.TabIndex = 3;
            pictureBox1.TabStop = false;
            pictureBox1.Image = SystemIcons.Warning.ToBitmap();

            label.Text = "Do you want to save the changes?";
            label.Width = 300;
            label.Location = new Point(70, 22);


            button.Text = "&Save";
            button.Location = new Point(15, 57);

            button1.Text = "Do&n't Save";
            // Each button sits 10 pixels to the right of the previous one, on the same row.
            button1.Location = new Point(button.Right + 10, button.Top);

            button2.Text = "Cancel";
            button2.Location = new Point(button1.Right + 10, button1.Top);

            myMsgPrompt.Text = "CacheRight Rules Editor";
            myMsgPrompt.Size = new System.Drawing.Size(277, 115);

            button.DialogResult = DialogResult.Yes;
            button1.DialogResult = DialogResult.No;
            button2.DialogResult = DialogResult.Cancel;

            myMsgPrompt.Controls.Add(button);
            myMsgPrompt.Controls.Add(button1);
            myMsgPrompt.Controls.Add(button2);
            myMsgPrompt.Controls.Add(label);
            myMsgPrompt.Controls.Add(pictureBox1);

            myMsgPrompt.StartPosition = FormStartPosition.CenterParent;
            // Centred on the editor's owner, which becomes the prompt's owner as well.
            DialogResult result = myMsgPrompt.ShowDialog(this.Owner);
            // A form shown modally is not disposed when it closes.
            myMsgPrompt.Dispose();
            return result;
        }

        #endregion
        
        #region Properties
        public string EditText
        {
            get
            {
                return richtxtbox.Text;
            }

            set
            {
                richtxtbox.Text = value;
            }
        }
        #endregion Properties

        #region Helper Function
        /// <summary>
        /// Splits the text on '\n', takes the line at the zero-based index, and searches for its
        /// trimmed text from m_start to the end. If the line is empty, no search is made: iSearch
        /// stays 0, an empty selection is made at the start and m_start goes back to 0.
        /// </summary>
        private void HighLightText(int iline)
        {
            int iSearch = 0;
            string totaltxt = richtxtbox.Text;
            string[] substr = totaltxt.Split(new char[1] {'\n'});
            string errorline =  substr[iline];            
            if (errorline.Length > 0)
            {
                iSearch = FindText(errorline.Trim(), m_start, richtxtbox.Text.Length);                
            }
            // A failed search returns -1 and leaves the selection and m_start unchanged.
            if (iSearch >=0)
            {
                richtxtbox.SelectionColor = Color.Black;
                // The match is the trimmed line, so its length is the trimmed length.
                int iSearchLen = errorline.Trim().Length;
                richtxtbox.Select(iSearch, iSearchLen);
                m_start = iSearch + iSearchLen;                
            }
        }

        /// <summary>
        /// Returns the start of the first match between SearchStart and SearchEnd, or -1. It also
        /// returns -1 without searching when the start is negative, an earlier search failed, or
        /// the range is empty. A SearchEnd of -1 means search to the end.
        /// </summary>
        private int FindText(string SearchStr, int SearchStart, int SearchEnd)
        {
            int idx = -1;

            if (SearchStart >= 0 && m_IndexofSearchText >= 0)
            {
                if (SearchEnd > SearchStart || SearchEnd == -1)
                { 
                   m_IndexofSearchText = richtxtbox.Find(SearchStr ,SearchStart,SearchEnd, RichTextBoxFinds.None) ;
                   if (m_IndexofSearchText != -1)
                   {
                       idx = m_IndexofSearchText;
                   }
                }
            }

            return idx;
        }
        #endregion
        
        #region FindDialog Event

        private void on_closing(object sender, FormClosingEventArgs e)
        {
            //make find dlg close before data editor closed, unless the closing was cancelled.
            if (!e.Cancel && _fd != null && _fd.IsDisposed == false)
                _fd.Close();
        }

        /// <summary>
        /// Until Find has been used there is no dialog, and F3 does nothing.
        /// </summary>
        private void On_keydown(object sender, KeyEventArgs e)
        {
            //make the keydown f3 effect and equal btn_findnext onclick().
            if (e.KeyCode == Keys.F3 && _fd != null)
                _fd.findnextstring();
        }
        #endregion

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Wires the key-preview and closing handlers that drive F3 and the find dialog's shutdown.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(772, 517);
            this.IsMdiContainer = true;
            // The text box has the focus, so the form sees F3 only when it previews keys.
            this.KeyPreview = true;
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.On_keydown);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.on_closing);
            this.Icon = global::CacheRightClient.Properties.Resource.icon;
            this.Name = "CacheRightEdit";
            this.Text = "CacheRight Rule Editor";
            this.ResumeLayout(false);
        }
    }

}
