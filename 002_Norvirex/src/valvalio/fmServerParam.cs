/*
 * Implements a modal dialog for editing a server name, path and port held in a ServerParamData
 * structure reached through raw pointers. GetParams is the entry point: it stores the pointers,
 * picks single or "set all" mode from the structure, fills the boxes through UpdateBoxes, shows
 * the dialog, and on OK writes the boxes back through LoadParams. In "set all" mode each field has
 * a checkbox; unchecking hides the typed text in a ...Last field behind a placeholder, and
 * checking again restores it. The port box filters keystrokes so its text stays a number from 1 to
 * 65535.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace valvalio
{
    public partial class fmServerParam : Form
    {
        /// <summary>
        /// Set only by the OK button; read by GetParams and FormClosing, and cleared again when
        /// validation refuses the close.
        /// </summary>
        private bool ok;
        /// <summary>
        /// Text saved when the name checkbox is unchecked, so that checking it again restores the
        /// same text; null when there is nothing to restore.
        /// </summary>
        private string ServerNameLast;
        private string ServerPathLast;
        private CheckBox cbServerPort;
        private CheckBox cbServerName;
        private CheckBox cbServerPath;
        private Label lblEdit;
        private Label lblDeviceInfo;
        private Button btnCopy;
        private Button btnPaste;
        private string ServerPortLast;
        public bool setAll;
        private Button btnOK;
        private Button btnCancel;
        private TextBox edServerName;
        private Label lblServerName;
        private TextBox edServerPath;
        private Label lblServerPath;
        private TextBox edServerPort;
        private Label lblServerPort;
        /// <summary>
        /// Target structure for the current dialog session; set by GetParams before ShowDialog and
        /// cleared after a successful write-back.
        /// </summary>
        private unsafe ServerParamData* ServerParam;
        /// <summary>
        /// Read here only to decide whether the Paste button is enabled.
        /// </summary>
        private unsafe ServerParamData* ServerParamCopy;

        private System.ComponentModel.Container components;

        public fmServerParam()
        {
            this.InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.btnOK = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.edServerName = new System.Windows.Forms.TextBox();
            this.lblServerName = new System.Windows.Forms.Label();
            this.edServerPath = new System.Windows.Forms.TextBox();
            this.lblServerPath = new System.Windows.Forms.Label();
            this.edServerPort = new System.Windows.Forms.TextBox();
            this.lblServerPort = new System.Windows.Forms.Label();
            this.cbServerPort = new System.Windows.Forms.CheckBox();
            this.cbServerName = new System.Windows.Forms.CheckBox();
            this.cbServerPath = new System.Windows.Forms.CheckBox();
            this.lblEdit = new System.Windows.Forms.Label();
            this.lblDeviceInfo = new System.Windows.Forms.Label();
            this.btnCopy = new System.Windows.Forms.Button();
            this.btnPaste = new System.Windows.Forms.Button();
            base.SuspendLayout();
            this.btnOK.Anchor = (AnchorStyles.Bottom | AnchorStyles.Right);
            this.btnOK.DialogResult = DialogResult.OK;
            this.btnOK.Location = new Point(0xcb, 0x8b);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new Size(0x4b, 0x17);
            this.btnOK.TabIndex = 11;
            this.btnOK.Text = "OK";
            this.btnOK.UseVisualStyleBackColor = false;
            this.btnOK.Click += new EventHandler(this.btnOK_Click);
            this.btnCancel.Anchor = (AnchorStyles.Bottom | AnchorStyles.Right);
            this.btnCancel.DialogResult = DialogResult.Cancel;
            this.btnCancel.Location = new Point(0x11c, 0x8b);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(0x4b, 0x17);
            this.btnCancel.TabIndex = 12;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new EventHandler(this.btnCancel_Click);
            this.edServerName.Location = new Point(0x75, 40);
            this.edServerName.Name = "edServerName";
            this.edServerName.Size = new Size(0xb9, 20);
            this.edServerName.TabIndex = 1;
            this.lblServerName.AutoSize = true;
            this.lblServerName.Location = new Point(12, 0x2f);
            this.lblServerName.Name = "lblServerName";
            this.lblServerName.Size = new Size(0x45, 13);
            this.lblServerName.TabIndex = 0;
            this.lblServerName.Text = "Server &Name";
            this.edServerPath.Location = new Point(0x75, 0x43);
            this.edServerPath.Name = "edServerPath";
            this.edServerPath.Size = new Size(0xb9, 20);
            this.edServerPath.TabIndex = 4;
            this.lblServerPath.AutoSize = true;
            this.lblServerPath.Location = new Point(12, 0x4a);
            this.lblServerPath.Name = "lblServerPath";
            this.lblServerPath.Size = new Size(0x3f, 13);
            this.lblServerPath.TabIndex = 3;
            this.lblServerPath.Text = "Server P&ath";
            this.edServerPort.Location = new Point(0x75, 0x5e);
            this.edServerPort.Name = "edServerPort";
            this.edServerPort.Size = new Size(0xb9, 20);
            this.edServerPort.TabIndex = 7;
            this.edServerPort.KeyPress += new KeyPressEventHandler(this.edServerPort_KeyPress);
            this.lblServerPort.AutoSize = true;
            this.lblServerPort.Location = new Point(12, 0x65);
            this.lblServerPort.Name = "lblServerPort";
            this.lblServerPort.Size = new Size(0x3c, 13);
            this.lblServerPort.TabIndex = 6;
            this.lblServerPort.Text = "Server P&ort";
            this.cbServerPort.Anchor = (AnchorStyles.Top | AnchorStyles.Right);
            this.cbServerPort.AutoSize = true;
            this.cbServerPort.Location = new Point(0x142, 0x61);
            this.cbServerPort.Name = "cbServerPort";
            this.cbServerPort.Size = new Size(15, 14);
            this.cbServerPort.TabIndex = 8;
            this.cbServerPort.UseVisualStyleBackColor = true;
            this.cbServerPort.CheckedChanged += new EventHandler(this.cbServerPort_CheckedChanged);
            this.cbServerName.Anchor = (AnchorStyles.Top | AnchorStyles.Right);
            this.cbServerName.AutoSize = true;
            this.cbServerName.Location = new Point(0x142, 0x2b);
            this.cbServerName.Name = "cbServerName";
            this.cbServerName.Size = new Size(15, 14);
            this.cbServerName.TabIndex = 2;
            this.cbServerName.UseVisualStyleBackColor = true;
            this.cbServerName.CheckedChanged += new EventHandler(this.cbServerName_CheckedChanged);
            this.cbServerPath.Anchor = (AnchorStyles.Top | AnchorStyles.Right);
            this.cbServerPath.AutoSize = true;
            this.cbServerPath.Location = new Point(0x142, 0x45);
            this.cbServerPath.Name = "cbServerPath";
            this.cbServerPath.Size = new Size(15, 14);
            this.cbServerPath.TabIndex = 5;
            this.cbServerPath.UseVisualStyleBackColor = true;
            this.cbServerPath.CheckedChanged += new EventHandler(this.cbServerPath_CheckedChanged);
            this.lblEdit.Anchor = (AnchorStyles.Top | AnchorStyles.Right);
            this.lblEdit.AutoSize = true;
            this.lblEdit.Location = new Point(0x134, 0x15);
            this.lblEdit.Name = "lblEdit";
            this.lblEdit.Size = new Size(0x1c, 13);
            this.lblEdit.TabIndex = 10;
            this.lblEdit.Text = "Edit:";
            this.lblDeviceInfo.AutoSize = true;
            this.lblDeviceInfo.Location = new Point(12, 14);
            this.lblDeviceInfo.Name = "lblDeviceInfo";
            this.lblDeviceInfo.Size = new Size(0, 13);
            this.lblDeviceInfo.TabIndex = 12;
            this.btnCopy.Location = new Point(12, 0x8b);
            this.btnCopy.Name = "btnCopy";
            this.btnCopy.Size = new Size(0x4b, 0x17);
            this.btnCopy.TabIndex = 9;
            this.btnCopy.Text = "&Copy";
            this.btnCopy.UseVisualStyleBackColor = true;
            this.btnCopy.Click += new EventHandler(this.btnCopy_Click);
            this.btnPaste.Location = new Point(0x5d, 0x8b);
            this.btnPaste.Name = "btnPaste";
            this.btnPaste.Size = new Size(0x4b, 0x17);
            this.btnPaste.TabIndex = 10;
            this.btnPaste.Text = "&Paste";
            this.btnPaste.UseVisualStyleBackColor = true;
            this.btnPaste.Click += new EventHandler(this.btnPaste_Click);
            base.AcceptButton = this.btnOK;
            base.AutoScaleDimensions = new SizeF(6f, 13f);
            base.AutoScaleMode = AutoScaleMode.Font;
            base.CancelButton = this.btnCancel;
            base.ClientSize = new Size(0x173, 0xae);
            base.Controls.Add(this.btnPaste);
            base.Controls.Add(this.btnCopy);
            base.Controls.Add(this.lblDeviceInfo);
            base.Controls.Add(this.lblEdit);
            base.Controls.Add(this.cbServerPort);
            base.Controls.Add(this.cbServerName);
            base.Controls.Add(this.cbServerPath);
            base.Controls.Add(this.lblServerPort);
            base.Controls.Add(this.edServerPort);
            base.Controls.Add(this.lblServerPath);
            base.Controls.Add(this.edServerPath);
            base.Controls.Add(this.lblServerName);
            base.Controls.Add(this.edServerName);
            base.Controls.Add(this.btnCancel);
            base.Controls.Add(this.btnOK);
            base.FormBorderStyle = FormBorderStyle.FixedToolWindow;
            base.MaximizeBox = false;
            base.MinimizeBox = false;
            base.Name = "fmServerParam";
            base.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Server Parameters";
            base.FormClosing += new FormClosingEventHandler(this.fmServerParam_FormClosing);
            base.ResumeLayout(false);
            base.PerformLayout();
        }

        /// <summary>
        /// Toggles a box the same way as the UpdateServer... methods, but keeps the saved text in
        /// the caller's variable: checking restores it and clears it to null, while unchecking
        /// saves the box text and shows the placeholder.
        /// </summary>
        private unsafe void RefreshEdit(TextBox ed, CheckBox cb, ref string str)
        {
            ed.Enabled = cb.Checked;
            if (cb.Checked)
            {
                if (str == null)
                {
                    ed.Text = "";
                }
                else
                {
                    ed.Text = str;
                    str = null;
                }
            }
            else
            {
                str = ed.Text;
                ed.Text = "Clik edit to change";
            }
        }

        /// <summary>
        /// Resets one field to its unchecked state: the box is disabled, shows the placeholder, and
        /// no text is kept for restoring.
        /// </summary>
        private unsafe void InitEdit(TextBox ed, CheckBox cb, ref string str)
        {
            str = null;
            ed.Enabled = false;
            cb.Checked = false;
            ed.Text = "Clik edit to change";
        }

        /// <summary>
        /// Shows or hides the whole column of edit checkboxes; setAll also decides which branch
        /// UpdateBoxes and LoadParams take.
        /// </summary>
        public void SetEdit(bool val)
        {
            this.setAll = val;
            this.lblEdit.Visible = val;
            this.cbServerName.Visible = val;
            this.cbServerPath.Visible = val;
            this.cbServerPort.Visible = val;
        }

        public unsafe void UpdateBoxes(ServerParamData* param)
        {
            int pathLength;
            int nameLength;
            string serverName;
            string serverPath;
            ServerParamData* dataPtr = this.ServerParamCopy;
            // Paste is enabled only when a copy pointer was passed in and the structure it points
            // to is non-null.
            this.btnPaste.Enabled = (dataPtr != null) && (*dataPtr != null);
            if (!this.setAll)
            {
                // In single mode the header names the device, and the three boxes show the stored
                // values.
                if ((*param).DeviceName != "")
                {
                    this.lblDeviceInfo.Text = $"Setting parameters for {(*param).DeviceName}";
                }
                else
                {
                    this.lblDeviceInfo.Text = "";
                }
                serverName = (*param).ServerName;
                if (serverName != null)
                {
                    nameLength = serverName.Length;
                    // Names longer than 64 characters are cut, e.g. a 70-character name shows only
                    // its first 64.
                    if (nameLength > 0x40)
                    {
                        nameLength = 0x40;
                    }
                    this.edServerName.Text = (*param).ServerName.Substring(0, nameLength);
                }
                else
                {
                    this.edServerName.Text = "";
                }
                serverPath = (*param).ServerPath;
                if (serverPath != null)
                {
                    pathLength = serverPath.Length;
                    // Paths are cut the same way at 32 characters.
                    if (pathLength > 0x20)
                    {
                        pathLength = 0x20;
                    }
                    this.edServerPath.Text = (*param).ServerPath.Substring(0, pathLength);
                }
                else
                {
                    this.edServerPath.Text = "";
                }
                this.edServerPort.Text = (*param).ServerPort;
            }
            else
            {
                // Setting Checked raises CheckedChanged when the value actually changes, which
                // runs UpdateServerName with the saved text; GetParams has just reset that text to
                // null.
                this.cbServerName.Checked = (*param).setServerName;
                this.edServerName.Enabled = (*param).setServerName;
                if (!(*param).setServerName)
                {
                    this.edServerName.Text = "Clik edit to change";
                }
                this.cbServerPath.Checked = (*param).setServerPath;
                this.edServerPath.Enabled = (*param).setServerPath;
                if (!(*param).setServerPath)
                {
                    this.edServerPath.Text = "Clik edit to change";
                }
                this.cbServerPort.Checked = (*param).setServerPort;
                this.edServerPort.Enabled = (*param).setServerPort;
                if (!(*param).setServerPort)
                {
                    this.edServerPort.Text = "Clik edit to change";
                }
                this.lblDeviceInfo.Text = "";
            }
        }

        public unsafe void LoadParams(ServerParamData* param)
        {
            // In single mode every field is written and marked as set, whatever the checkboxes
            // show.
            if (!this.setAll)
            {
                (*param).ServerName = this.edServerName.Text;
                (*param).setServerName = true;
                (*param).ServerPath = this.edServerPath.Text;
                (*param).setServerPath = true;
                (*param).ServerPort = this.edServerPort.Text;
                (*param).setServerPort = true;
            }
            else
            {
                (*param).setServerName = this.cbServerName.Checked;
                // In "set all" mode only checked fields are copied; unchecked ones keep their old
                // values, and only their flag becomes false.
                if (this.cbServerName.Checked)
                {
                    (*param).ServerName = this.edServerName.Text;
                }
                (*param).setServerPath = this.cbServerPath.Checked;
                if (this.cbServerPath.Checked)
                {
                    (*param).ServerPath = this.edServerPath.Text;
                }
                (*param).setServerPort = this.cbServerPort.Checked;
                if (this.cbServerPort.Checked)
                {
                    (*param).ServerPort = this.edServerPort.Text;
                }
            }
        }

        public unsafe bool GetParams(ServerParamData* param, ServerParamData* paramcopy)
        {
            // The saved texts are reset so that no text from an earlier session is restored when a
            // checkbox is ticked.
            this.ok = false;
            this.ServerPortLast = null;
            this.ServerPathLast = null;
            this.ServerNameLast = null;
            if (param == null)
            {
                MessageBox.Show("Can't show dialog", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return false;
            }
            this.ServerParam = param;
            this.ServerParamCopy = paramcopy;
            // The mode must be chosen before UpdateBoxes, because UpdateBoxes branches on setAll.
            this.SetEdit((*param).setAll);
            this.UpdateBoxes(this.ServerParam);
            // ShowDialog blocks until the form closes; ok is true only if OK was clicked and
            // FormClosing let the close go ahead.
            base.ShowDialog();
            if (!this.ok)
            {
                return false;
            }
            // The boxes are read back only after a confirmed OK, so Cancel leaves the structure
            // untouched.
            this.LoadParams(param);
            this.ServerParam = null;
            return true;
        }

        private void UpdateServerName(bool setStr, string str)
        {
            this.edServerName.Enabled = setStr;
            // The guard avoids assigning Checked when it already matches, so a call that comes
            // from the checkbox's own event sets nothing on it.
            if (this.cbServerName.Checked != setStr)
            {
                this.cbServerName.Checked = setStr;
            }
            if (setStr)
            {
                // With no saved text the box starts empty and takes focus so the user can type at
                // once.
                if (str == null)
                {
                    this.edServerName.Text = "";
                    this.edServerName.Focus();
                }
                else
                {
                    this.edServerName.Text = str;
                    this.ServerNameLast = null;
                }
            }
            else
            {
                // On unchecking, the typed text is kept so that rechecking brings it back instead
                // of the placeholder.
                this.ServerNameLast = this.edServerName.Text;
                this.edServerName.Text = "Clik edit to change";
            }
        }

        private void UpdateServerPath(bool setStr, string str)
        {
            // Same toggle logic as UpdateServerName, applied to the path box and ServerPathLast.
            this.edServerPath.Enabled = setStr;
            if (this.cbServerPath.Checked != setStr)
            {
                this.cbServerPath.Checked = setStr;
            }
            if (setStr)
            {
                if (str == null)
                {
                    this.edServerPath.Text = "";
                    this.edServerPath.Focus();
                }
                else
                {
                    this.edServerPath.Text = str;
                    this.ServerPathLast = null;
                }
            }
            else
            {
                this.ServerPathLast = this.edServerPath.Text;
                this.edServerPath.Text = "Clik edit to change";
            }
        }

        private void UpdateServerPort(bool setStr, string str)
        {
            // Same toggle logic as UpdateServerName, applied to the port box and ServerPortLast.
            this.edServerPort.Enabled = setStr;
            if (this.cbServerPort.Checked != setStr)
            {
                this.cbServerPort.Checked = setStr;
            }
            if (setStr)
            {
                if (str == null)
                {
                    this.edServerPort.Text = "";
                    this.edServerPort.Focus();
                }
                else
                {
                    this.edServerPort.Text = str;
                    this.ServerPortLast = null;
                }
            }
            else
            {
                this.ServerPortLast = this.edServerPort.Text;
                this.edServerPort.Text = "Clik edit to change";
            }
        }

        private void cbServerName_CheckedChanged(object sender, EventArgs e)
        {
            // Passes the saved text so that a recheck restores it; UpdateServerName then clears
            // it.
            this.UpdateServerName(this.cbServerName.Checked, this.ServerNameLast);
        }

        private void cbServerPath_CheckedChanged(object sender, EventArgs e)
        {
            this.UpdateServerPath(this.cbServerPath.Checked, this.ServerPathLast);
        }

        private void cbServerPort_CheckedChanged(object sender, EventArgs e)
        {
            this.UpdateServerPort(this.cbServerPort.Checked, this.ServerPortLast);
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            base.Close();
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            this.ok = true;
            // btnOK also carries DialogResult.OK; the real accept check happens in FormClosing,
            // which can still reset ok.
            base.Close();
        }

        private void edServerPort_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Control characters such as Backspace pass through unchecked; every other non-digit
            // key is swallowed.
            if (char.IsControl(e.KeyChar) || char.IsDigit(e.KeyChar))
            {
                if (!char.IsControl(e.KeyChar))
                {
                    string after;
                    int port;
                    string before;
                    string typed;
                    string empty = "";
                    before = empty;
                    typed = empty;
                    typed = typed + e.KeyChar;
                    after = "";
                    // Builds the text as it would look after the key: a selection is replaced by
                    // the digit, and with no selection the digit is treated as appended to the
                    // end.
                    if (((TextBox) sender).SelectionLength > 0)
                    {
                        if (((TextBox) sender).SelectionStart > 0)
                        {
                            before = ((TextBox) sender).Text.Substring(0, ((TextBox) sender).SelectionStart);
                        }
                        after = ((TextBox) sender).Text.Substring(((TextBox) sender).SelectionLength + ((TextBox) sender).SelectionStart);
                    }
                    else
                    {
                        before = ((TextBox) sender).Text;
                    }
                    string newText = (before + typed) + after;
                    if (newText != "")
                    {
                        // newText holds only digits here, but a long run of them or non-Latin
                        // digits cannot be parsed; such a key is swallowed.
                        if (!int.TryParse(newText, out port))
                        {
                            e.Handled = true;
                            return;
                        }
                        char[] trimChars = new char[] { '0' };
                        string trimmed = newText.TrimStart(trimChars);
                        // Leading zeros are removed by rewriting the text and dropping the key,
                        // e.g. typing 0 into an empty box gives "0", which trims to "", so the box
                        // stays empty.
                        if (trimmed != newText)
                        {
                            ((TextBox) sender).Text = trimmed;
                            e.Handled = true;
                        }
                        else if (port == 0)
                        {
                            ((TextBox) sender).Text = "";
                            e.Handled = true;
                        }
                        else if ((port < 1) || (port > 0xffff))
                        {
                            e.Handled = true;
                        }
                    }
                }
            }
            else
            {
                e.Handled = true;
            }
        }

        private void fmServerParam_FormClosing(object sender, FormClosingEventArgs e)
        {
            // When OK was pressed but ValidateBoxes returns false, the close is cancelled and ok
            // is reset, so the dialog stays open for correction.
            if (this.ok && !this.ValidateBoxes())
            {
                e.Cancel = true;
                this.ok = false;
            }
        }
    }
}
