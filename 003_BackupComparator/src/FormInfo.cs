namespace BackupComparator
{
    /// <summary>
    /// The info box: the program's name and version, closed with OK.
    /// </summary>
    public class FormInfo : Form
    {
        public FormInfo()
        {
            Label labelName = new Label();
            labelName.AutoSize = true;
            labelName.Font = new Font("Segoe UI", 12F, FontStyle.Bold);
            labelName.Location = new Point(20, 20);
            labelName.Text = "SoaScape DIFF";

            Label labelVersion = new Label();
            labelVersion.AutoSize = true;
            labelVersion.Location = new Point(20, 56);
            labelVersion.Text = "BackupComparator, version " + Application.ProductVersion + "\r\nCompares two Reconciler databases.";

            Button buttonOK = new Button();
            buttonOK.DialogResult = DialogResult.OK;
            buttonOK.Location = new Point(220, 110);
            buttonOK.Size = new Size(80, 28);
            buttonOK.Text = "OK";

            Controls.Add(labelName);
            Controls.Add(labelVersion);
            Controls.Add(buttonOK);
            AcceptButton = buttonOK;
            CancelButton = buttonOK;
            ClientSize = new Size(320, 152);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Info";
        }
    }
}
