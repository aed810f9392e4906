/*
 * Provides a small find box tied to the RichTextBox passed in. Each Find Next searches forward
 * from the end of that box's current selection, selects the match, or reports that none was found.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace CacheRightClient
{
    /// <summary>
    /// Modeless find dialog of the rules editor: Find Next selects the next match after the
    /// editor's current selection.
    /// </summary>
    public class FindDlg : System.Windows.Forms.Form
    {
        private RichTextBox m_richtxtbox;
        private TextBox findtext;
        private Button btn_findnext;

        public FindDlg(ref RichTextBox richtxtbox)
        {
            m_richtxtbox = richtxtbox;

            Label label = new Label();
            label.Text = "Find what:";
            label.Location = new Point(10, 14);
            label.Width = 65;

            findtext = new TextBox();
            findtext.Name = "findtext";
            findtext.Location = new Point(78, 11);
            findtext.Width = 200;

            btn_findnext = new Button();
            btn_findnext.Name = "btn_findnext";
            btn_findnext.Text = "&Find Next";
            btn_findnext.Location = new Point(290, 9);
            btn_findnext.Click += new EventHandler(btn_findnext_click);

            Controls.Add(label);
            Controls.Add(findtext);
            Controls.Add(btn_findnext);
            AcceptButton = btn_findnext;
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            ClientSize = new Size(380, 42);
            Text = "Find";
        }

        private void btn_findnext_click(object sender, EventArgs e)
        {
            findnextstring();
        }

        public void findnextstring()
        {
            // Starting after the selection makes repeated clicks move on: a match selected at 10
            // with length 4 starts the next search at 14.
            int start = m_richtxtbox.SelectionStart + m_richtxtbox.SelectionLength;
            // With RichTextBoxFinds.None the search ignores case and runs only to the end of the
            // text, without wrapping back to the top.
            int found = m_richtxtbox.Find(findtext.Text, start, RichTextBoxFinds.None);
            if (found == -1)
            {
                MessageBox.Show("Cannot find \"" + findtext.Text + "\".", "CacheRight Rules Editor", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Find gives the index; the match is selected here, as the editor selects what it finds.
            m_richtxtbox.Select(found, findtext.Text.Length);
        }
    }
}
