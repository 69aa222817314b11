namespace BackupComparator
{
    /// <summary>
    /// Edits the three settings. It is pre-filled from Properties.Settings; the caller checks and
    /// stores the values after OK.
    /// </summary>
    public class FormSettings : Form
    {
        private TextBox textWorkDirectory;
        private TextBox textDefaultDatabase;
        private TextBox textBackupDirectory;

        public string WorkDirectory { get { return textWorkDirectory.Text; } }
        public string DefaultDatabase { get { return textDefaultDatabase.Text; } }
        public string BackupDirectory { get { return textBackupDirectory.Text; } }

        public FormSettings()
        {
            textWorkDirectory = addRow(0, "Work directory (with log\\ and DOC\\)", Properties.Settings.Default.WorkDirectory,
                (s, e) => browseFolder(textWorkDirectory, "Select the Reconciler's work directory"));
            textDefaultDatabase = addRow(1, "Default database", Properties.Settings.Default.DefaultDatabase,
                (s, e) => browseFile(textDefaultDatabase, "Select the Reconciler's default database"));
            textBackupDirectory = addRow(2, "Backup directory", Properties.Settings.Default.BackupDirectory,
                (s, e) => browseFolder(textBackupDirectory, "Select the Reconciler's database backup directory"));

            Button buttonOK = new Button();
            buttonOK.DialogResult = DialogResult.OK;
            buttonOK.Location = new Point(420, 200);
            buttonOK.Size = new Size(80, 28);
            buttonOK.Text = "OK";

            Button buttonCancel = new Button();
            buttonCancel.DialogResult = DialogResult.Cancel;
            buttonCancel.Location = new Point(510, 200);
            buttonCancel.Size = new Size(80, 28);
            buttonCancel.Text = "Cancel";

            Controls.Add(buttonOK);
            Controls.Add(buttonCancel);
            AcceptButton = buttonOK;
            CancelButton = buttonCancel;
            ClientSize = new Size(610, 244);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Settings";
        }

        private TextBox addRow(int row, string caption, string value, EventHandler browse)
        {
            int top = 16 + row * 60;
            Label label = new Label();
            label.AutoSize = true;
            label.Location = new Point(16, top);
            label.Text = caption;

            TextBox text = new TextBox();
            text.Location = new Point(16, top + 22);
            text.Size = new Size(530, 23);
            text.Text = value;

            Button button = new Button();
            button.Location = new Point(552, top + 21);
            button.Size = new Size(38, 25);
            button.Text = "...";
            button.Click += browse;

            Controls.Add(label);
            Controls.Add(text);
            Controls.Add(button);
            return text;
        }

        private void browseFolder(TextBox text, string description)
        {
            // An empty result means the dialog was cancelled; the entry is kept then.
            string path = Util.GetFolderPath(description);
            if (!string.IsNullOrEmpty(path))
            {
                text.Text = path;
            }
        }

        private void browseFile(TextBox text, string title)
        {
            string path = Util.GetFilePath(title);
            if (!string.IsNullOrEmpty(path))
            {
                text.Text = path;
            }
        }
    }
}
