namespace BackupComparator
{
    partial class Form1
    {
        /// <summary>
        ///  Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        ///  Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        ///  Required method for Designer support - do not modify
        ///  the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            DataGridViewCellStyle dataGridViewCellStyle1 = new DataGridViewCellStyle();
            DataGridViewCellStyle dataGridViewCellStyle2 = new DataGridViewCellStyle();
            DataGridViewCellStyle dataGridViewCellStyle3 = new DataGridViewCellStyle();
            DataGridViewCellStyle dataGridViewCellStyle4 = new DataGridViewCellStyle();
            toolStrip1 = new ToolStrip();
            buttonSwitch = new ToolStripButton();
            toolStripSeparator2 = new ToolStripSeparator();
            labelFile1 = new ToolStripLabel();
            buttonFile1 = new ToolStripButton();
            toolStripSeparator1 = new ToolStripSeparator();
            labelFile2 = new ToolStripLabel();
            buttonFile2 = new ToolStripButton();
            toolStripSeparator4 = new ToolStripSeparator();
            statusStrip1 = new StatusStrip();
            tabControl1 = new TabControl();
            tabDatabases = new TabPage();
            splitContainer1 = new SplitContainer();
            gridHousekeeping1 = new DataGridView();
            pName = new DataGridViewTextBoxColumn();
            value = new DataGridViewTextBoxColumn();
            panel1 = new Panel();
            label2 = new Label();
            gridHousekeeping2 = new DataGridView();
            dataGridViewTextBoxColumn1 = new DataGridViewTextBoxColumn();
            dataGridViewTextBoxColumn2 = new DataGridViewTextBoxColumn();
            panel2 = new Panel();
            label3 = new Label();
            panel3 = new Panel();
            labelComparison = new Label();
            tabBackup = new TabPage();
            treeBackups = new TreeView();
            menuBackupTree = new ContextMenuStrip(components);
            menuBackupFile2 = new ToolStripMenuItem();
            menuBackupFile1 = new ToolStripMenuItem();
            labelDirName = new Label();
            label1 = new Label();
            labelForeign = new Label();
            listBoxForeign = new ListBox();
            tabOutput = new TabPage();
            textOut = new TextBox();
            tabDoc = new TabPage();
            browser = new Microsoft.Web.WebView2.WinForms.WebView2();
            panel4 = new Panel();
            toolStrip2 = new ToolStrip();
            toolStripSeparator3 = new ToolStripSeparator();
            menuSettings = new ToolStripDropDownButton();
            menuInfo = new ToolStripMenuItem();
            menuOpenSettings = new ToolStripMenuItem();
            buttonDiff = new ToolStripButton();
            toolStrip1.SuspendLayout();
            tabControl1.SuspendLayout();
            tabDatabases.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)splitContainer1).BeginInit();
            splitContainer1.Panel1.SuspendLayout();
            splitContainer1.Panel2.SuspendLayout();
            splitContainer1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)gridHousekeeping1).BeginInit();
            panel1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)gridHousekeeping2).BeginInit();
            panel2.SuspendLayout();
            panel3.SuspendLayout();
            tabBackup.SuspendLayout();
            menuBackupTree.SuspendLayout();
            tabOutput.SuspendLayout();
            tabDoc.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)browser).BeginInit();
            toolStrip2.SuspendLayout();
            SuspendLayout();
            // 
            // toolStrip1
            // 
            toolStrip1.GripStyle = ToolStripGripStyle.Hidden;
            toolStrip1.ImageScalingSize = new Size(24, 24);
            toolStrip1.Items.AddRange(new ToolStripItem[] { buttonSwitch, toolStripSeparator2, labelFile1, buttonFile1, toolStripSeparator1, labelFile2, buttonFile2, toolStripSeparator4 });
            toolStrip1.LayoutStyle = ToolStripLayoutStyle.HorizontalStackWithOverflow;
            toolStrip1.Location = new Point(0, 0);
            toolStrip1.Name = "toolStrip1";
            toolStrip1.Padding = new Padding(0, 0, 2, 0);
            toolStrip1.Size = new Size(1227, 44);
            toolStrip1.TabIndex = 1;
            toolStrip1.Text = "toolStrip1";
            // 
            // buttonSwitch
            // 
            buttonSwitch.BackColor = Color.DeepSkyBlue;
            buttonSwitch.Enabled = false;
            buttonSwitch.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            buttonSwitch.ForeColor = Color.White;
            buttonSwitch.Image = (Image)resources.GetObject("buttonSwitch.Image");
            buttonSwitch.ImageTransparentColor = Color.Magenta;
            buttonSwitch.Margin = new Padding(7, 8, 10, 8);
            buttonSwitch.Name = "buttonSwitch";
            buttonSwitch.Padding = new Padding(6, 0, 4, 0);
            buttonSwitch.Size = new Size(91, 28);
            buttonSwitch.Text = "SWITCH";
            // 
            // toolStripSeparator2
            // 
            toolStripSeparator2.Name = "toolStripSeparator2";
            toolStripSeparator2.Size = new Size(6, 44);
            // 
            // labelFile1
            // 
            labelFile1.Margin = new Padding(10, 2, 0, 3);
            labelFile1.Name = "labelFile1";
            labelFile1.Size = new Size(37, 39);
            labelFile1.Text = "DB 1: ";
            // 
            // buttonFile1
            // 
            buttonFile1.Image = (Image)resources.GetObject("buttonFile1.Image");
            buttonFile1.ImageTransparentColor = Color.Magenta;
            buttonFile1.Name = "buttonFile1";
            buttonFile1.Size = new Size(47, 41);
            buttonFile1.Text = " ...";
            buttonFile1.Click += buttonFile1_Click;
            // 
            // toolStripSeparator1
            // 
            toolStripSeparator1.Name = "toolStripSeparator1";
            toolStripSeparator1.Size = new Size(6, 44);
            // 
            // labelFile2
            // 
            labelFile2.Margin = new Padding(10, 2, 0, 3);
            labelFile2.Name = "labelFile2";
            labelFile2.Size = new Size(37, 39);
            labelFile2.Text = "DB 2: ";
            // 
            // buttonFile2
            // 
            buttonFile2.Image = (Image)resources.GetObject("buttonFile2.Image");
            buttonFile2.ImageTransparentColor = Color.Magenta;
            buttonFile2.Margin = new Padding(0, 4, 0, 6);
            buttonFile2.Name = "buttonFile2";
            buttonFile2.Size = new Size(47, 34);
            buttonFile2.Text = " ...";
            buttonFile2.Click += buttonFile2_Click;
            // 
            // toolStripSeparator4
            // 
            toolStripSeparator4.Name = "toolStripSeparator4";
            toolStripSeparator4.Size = new Size(6, 44);
            // 
            // statusStrip1
            // 
            statusStrip1.ImageScalingSize = new Size(24, 24);
            statusStrip1.Location = new Point(0, 442);
            statusStrip1.Name = "statusStrip1";
            statusStrip1.Padding = new Padding(1, 0, 10, 0);
            statusStrip1.Size = new Size(1227, 22);
            statusStrip1.TabIndex = 2;
            statusStrip1.Text = "statusStrip1";
            // 
            // tabControl1
            // 
            tabControl1.Controls.Add(tabDatabases);
            tabControl1.Controls.Add(tabBackup);
            tabControl1.Controls.Add(tabOutput);
            tabControl1.Controls.Add(tabDoc);
            tabControl1.Dock = DockStyle.Fill;
            tabControl1.Font = new Font("Segoe UI", 9F);
            tabControl1.Location = new Point(0, 96);
            tabControl1.Margin = new Padding(2);
            tabControl1.Name = "tabControl1";
            tabControl1.Padding = new Point(20, 5);
            tabControl1.SelectedIndex = 0;
            tabControl1.Size = new Size(1227, 346);
            tabControl1.TabIndex = 3;
            // 
            // tabDatabases
            // 
            tabDatabases.Controls.Add(splitContainer1);
            tabDatabases.Controls.Add(panel3);
            tabDatabases.Location = new Point(4, 28);
            tabDatabases.Margin = new Padding(2);
            tabDatabases.Name = "tabDatabases";
            tabDatabases.Size = new Size(1219, 314);
            tabDatabases.TabIndex = 2;
            tabDatabases.Text = "DATABASES";
            tabDatabases.UseVisualStyleBackColor = true;
            // 
            // splitContainer1
            // 
            splitContainer1.Dock = DockStyle.Fill;
            splitContainer1.Location = new Point(0, 0);
            splitContainer1.Margin = new Padding(2);
            splitContainer1.Name = "splitContainer1";
            // 
            // splitContainer1.Panel1
            // 
            splitContainer1.Panel1.Controls.Add(gridHousekeeping1);
            splitContainer1.Panel1.Controls.Add(panel1);
            // 
            // splitContainer1.Panel2
            // 
            splitContainer1.Panel2.Controls.Add(gridHousekeeping2);
            splitContainer1.Panel2.Controls.Add(panel2);
            splitContainer1.Size = new Size(1219, 224);
            splitContainer1.SplitterDistance = 587;
            splitContainer1.SplitterWidth = 6;
            splitContainer1.TabIndex = 2;
            // 
            // gridHousekeeping1
            // 
            gridHousekeeping1.AllowUserToAddRows = false;
            gridHousekeeping1.AllowUserToDeleteRows = false;
            gridHousekeeping1.AllowUserToResizeRows = false;
            gridHousekeeping1.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
            gridHousekeeping1.BackgroundColor = SystemColors.Control;
            gridHousekeeping1.BorderStyle = BorderStyle.None;
            dataGridViewCellStyle1.Alignment = DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle1.BackColor = SystemColors.Control;
            dataGridViewCellStyle1.Font = new Font("Segoe UI", 9F);
            dataGridViewCellStyle1.ForeColor = SystemColors.WindowText;
            dataGridViewCellStyle1.SelectionBackColor = SystemColors.Highlight;
            dataGridViewCellStyle1.SelectionForeColor = SystemColors.HighlightText;
            dataGridViewCellStyle1.WrapMode = DataGridViewTriState.True;
            gridHousekeeping1.ColumnHeadersDefaultCellStyle = dataGridViewCellStyle1;
            gridHousekeeping1.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            gridHousekeeping1.Columns.AddRange(new DataGridViewColumn[] { pName, value });
            dataGridViewCellStyle2.Alignment = DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle2.BackColor = Color.White;
            dataGridViewCellStyle2.Font = new Font("Segoe UI", 9F);
            dataGridViewCellStyle2.ForeColor = SystemColors.ControlText;
            dataGridViewCellStyle2.SelectionBackColor = SystemColors.Highlight;
            dataGridViewCellStyle2.SelectionForeColor = SystemColors.HighlightText;
            dataGridViewCellStyle2.WrapMode = DataGridViewTriState.False;
            gridHousekeeping1.DefaultCellStyle = dataGridViewCellStyle2;
            gridHousekeeping1.Dock = DockStyle.Fill;
            gridHousekeeping1.Location = new Point(0, 23);
            gridHousekeeping1.Margin = new Padding(2);
            gridHousekeeping1.Name = "gridHousekeeping1";
            gridHousekeeping1.RowHeadersWidth = 51;
            gridHousekeeping1.RowTemplate.Height = 24;
            gridHousekeeping1.Size = new Size(587, 201);
            gridHousekeeping1.TabIndex = 9;
            // 
            // pName
            // 
            pName.AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
            pName.HeaderText = "PROPERTY";
            pName.MinimumWidth = 6;
            pName.Name = "pName";
            pName.ReadOnly = true;
            pName.Width = 88;
            // 
            // value
            // 
            value.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            value.HeaderText = "VALUE";
            value.MinimumWidth = 6;
            value.Name = "value";
            // 
            // panel1
            // 
            panel1.Controls.Add(label2);
            panel1.Dock = DockStyle.Top;
            panel1.Font = new Font("Segoe UI", 9F);
            panel1.Location = new Point(0, 0);
            panel1.Margin = new Padding(2);
            panel1.Name = "panel1";
            panel1.Size = new Size(587, 23);
            panel1.TabIndex = 0;
            // 
            // label2
            // 
            label2.AutoSize = true;
            label2.Location = new Point(2, 4);
            label2.Margin = new Padding(2, 0, 2, 0);
            label2.Name = "label2";
            label2.Size = new Size(64, 15);
            label2.TabIndex = 0;
            label2.Text = "Database 1";
            // 
            // gridHousekeeping2
            // 
            gridHousekeeping2.AllowUserToAddRows = false;
            gridHousekeeping2.AllowUserToDeleteRows = false;
            gridHousekeeping2.AllowUserToResizeRows = false;
            gridHousekeeping2.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
            gridHousekeeping2.BackgroundColor = SystemColors.Control;
            gridHousekeeping2.BorderStyle = BorderStyle.None;
            dataGridViewCellStyle3.Alignment = DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle3.BackColor = Color.Wheat;
            dataGridViewCellStyle3.Font = new Font("Segoe UI", 9F);
            dataGridViewCellStyle3.ForeColor = SystemColors.WindowText;
            dataGridViewCellStyle3.SelectionBackColor = SystemColors.Highlight;
            dataGridViewCellStyle3.SelectionForeColor = SystemColors.HighlightText;
            dataGridViewCellStyle3.WrapMode = DataGridViewTriState.True;
            gridHousekeeping2.ColumnHeadersDefaultCellStyle = dataGridViewCellStyle3;
            gridHousekeeping2.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            gridHousekeeping2.Columns.AddRange(new DataGridViewColumn[] { dataGridViewTextBoxColumn1, dataGridViewTextBoxColumn2 });
            dataGridViewCellStyle4.Alignment = DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle4.BackColor = Color.NavajoWhite;
            dataGridViewCellStyle4.Font = new Font("Segoe UI", 9F);
            dataGridViewCellStyle4.ForeColor = SystemColors.ControlText;
            dataGridViewCellStyle4.SelectionBackColor = SystemColors.Highlight;
            dataGridViewCellStyle4.SelectionForeColor = SystemColors.HighlightText;
            dataGridViewCellStyle4.WrapMode = DataGridViewTriState.False;
            gridHousekeeping2.DefaultCellStyle = dataGridViewCellStyle4;
            gridHousekeeping2.Dock = DockStyle.Fill;
            gridHousekeeping2.Location = new Point(0, 23);
            gridHousekeeping2.Margin = new Padding(2);
            gridHousekeeping2.Name = "gridHousekeeping2";
            gridHousekeeping2.RowHeadersWidth = 51;
            gridHousekeeping2.RowTemplate.Height = 24;
            gridHousekeeping2.Size = new Size(626, 201);
            gridHousekeeping2.TabIndex = 10;
            // 
            // dataGridViewTextBoxColumn1
            // 
            dataGridViewTextBoxColumn1.AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
            dataGridViewTextBoxColumn1.HeaderText = "PROPERTY";
            dataGridViewTextBoxColumn1.MinimumWidth = 6;
            dataGridViewTextBoxColumn1.Name = "dataGridViewTextBoxColumn1";
            dataGridViewTextBoxColumn1.ReadOnly = true;
            dataGridViewTextBoxColumn1.Width = 88;
            // 
            // dataGridViewTextBoxColumn2
            // 
            dataGridViewTextBoxColumn2.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            dataGridViewTextBoxColumn2.HeaderText = "VALUE";
            dataGridViewTextBoxColumn2.MinimumWidth = 6;
            dataGridViewTextBoxColumn2.Name = "dataGridViewTextBoxColumn2";
            // 
            // panel2
            // 
            panel2.Controls.Add(label3);
            panel2.Dock = DockStyle.Top;
            panel2.Location = new Point(0, 0);
            panel2.Margin = new Padding(2);
            panel2.Name = "panel2";
            panel2.Size = new Size(626, 23);
            panel2.TabIndex = 1;
            // 
            // label3
            // 
            label3.AutoSize = true;
            label3.Location = new Point(2, 4);
            label3.Margin = new Padding(2, 0, 2, 0);
            label3.Name = "label3";
            label3.Size = new Size(64, 15);
            label3.TabIndex = 1;
            label3.Text = "Database 2";
            // 
            // panel3
            // 
            panel3.Controls.Add(labelComparison);
            panel3.Dock = DockStyle.Bottom;
            panel3.Location = new Point(0, 224);
            panel3.Margin = new Padding(2);
            panel3.Name = "panel3";
            panel3.Size = new Size(1219, 90);
            panel3.TabIndex = 1;
            // 
            // labelComparison
            // 
            labelComparison.AutoSize = true;
            labelComparison.Dock = DockStyle.Fill;
            labelComparison.Location = new Point(0, 0);
            labelComparison.Margin = new Padding(2, 0, 2, 0);
            labelComparison.Name = "labelComparison";
            labelComparison.Size = new Size(16, 60);
            labelComparison.TabIndex = 0;
            labelComparison.Text = "...\r\n\r\n\r\n\r\n";
            // 
            // tabBackup
            // 
            tabBackup.BackColor = SystemColors.Control;
            tabBackup.Controls.Add(treeBackups);
            tabBackup.Controls.Add(labelDirName);
            tabBackup.Controls.Add(label1);
            tabBackup.Controls.Add(labelForeign);
            tabBackup.Controls.Add(listBoxForeign);
            tabBackup.Location = new Point(4, 28);
            tabBackup.Margin = new Padding(2);
            tabBackup.Name = "tabBackup";
            tabBackup.Padding = new Padding(2);
            tabBackup.Size = new Size(1219, 314);
            tabBackup.TabIndex = 0;
            tabBackup.Text = "BACKUPS";
            // 
            // treeBackups
            // 
            treeBackups.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            treeBackups.ContextMenuStrip = menuBackupTree;
            treeBackups.Location = new Point(59, 119);
            treeBackups.Margin = new Padding(2);
            treeBackups.Name = "treeBackups";
            treeBackups.Size = new Size(586, 81);
            treeBackups.TabIndex = 26;
            treeBackups.NodeMouseDoubleClick += treeBackups_NodeMouseDoubleClick;
            // 
            // menuBackupTree
            // 
            menuBackupTree.ImageScalingSize = new Size(24, 24);
            menuBackupTree.Items.AddRange(new ToolStripItem[] { menuBackupFile2, menuBackupFile1 });
            menuBackupTree.Name = "menuBackupTree";
            menuBackupTree.Size = new Size(180, 48);
            menuBackupTree.Opening += menuBackupTree_Opening;
            // 
            // menuBackupFile2
            // 
            menuBackupFile2.Name = "menuBackupFile2";
            menuBackupFile2.Size = new Size(179, 22);
            menuBackupFile2.Text = "Select as Database 2";
            menuBackupFile2.Click += menuBackupFile2_Click;
            // 
            // menuBackupFile1
            // 
            menuBackupFile1.Name = "menuBackupFile1";
            menuBackupFile1.Size = new Size(179, 22);
            menuBackupFile1.Text = "Select as Database 1";
            menuBackupFile1.Click += menuBackupFile1_Click;
            // 
            // labelDirName
            // 
            labelDirName.AutoSize = true;
            labelDirName.Font = new Font("Segoe UI", 10.8F, FontStyle.Bold);
            labelDirName.ForeColor = Color.MidnightBlue;
            labelDirName.Location = new Point(81, 63);
            labelDirName.Margin = new Padding(2, 0, 2, 0);
            labelDirName.Name = "labelDirName";
            labelDirName.Size = new Size(25, 20);
            labelDirName.TabIndex = 22;
            labelDirName.Text = "... ";
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Font = new Font("Segoe UI", 10.8F);
            label1.Location = new Point(59, 44);
            label1.Margin = new Padding(2, 0, 2, 0);
            label1.Name = "label1";
            label1.Size = new Size(256, 20);
            label1.TabIndex = 21;
            label1.Text = "Contents of the DB backup directory: ";
            // 
            // labelForeign
            // 
            labelForeign.Anchor = AnchorStyles.Top;
            labelForeign.AutoSize = true;
            labelForeign.Font = new Font("Segoe UI Semilight", 10.2F);
            labelForeign.Location = new Point(730, 94);
            labelForeign.Margin = new Padding(2, 0, 2, 0);
            labelForeign.Name = "labelForeign";
            labelForeign.Size = new Size(94, 19);
            labelForeign.TabIndex = 20;
            labelForeign.Text = "Unknown files";
            // 
            // listBoxForeign
            // 
            listBoxForeign.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Right;
            listBoxForeign.BackColor = SystemColors.Control;
            listBoxForeign.BorderStyle = BorderStyle.FixedSingle;
            listBoxForeign.FormattingEnabled = true;
            listBoxForeign.ItemHeight = 15;
            listBoxForeign.Items.AddRange(new object[] { "123" });
            listBoxForeign.Location = new Point(730, 119);
            listBoxForeign.Margin = new Padding(2);
            listBoxForeign.Name = "listBoxForeign";
            listBoxForeign.Size = new Size(477, 62);
            listBoxForeign.TabIndex = 25;
            // 
            // tabOutput
            // 
            tabOutput.Controls.Add(textOut);
            tabOutput.Location = new Point(4, 28);
            tabOutput.Margin = new Padding(2);
            tabOutput.Name = "tabOutput";
            tabOutput.Padding = new Padding(2);
            tabOutput.Size = new Size(1219, 314);
            tabOutput.TabIndex = 1;
            tabOutput.Text = "REPORT";
            tabOutput.UseVisualStyleBackColor = true;
            // 
            // textOut
            // 
            textOut.Dock = DockStyle.Fill;
            textOut.Location = new Point(2, 2);
            textOut.Margin = new Padding(2);
            textOut.Multiline = true;
            textOut.Name = "textOut";
            textOut.ScrollBars = ScrollBars.Both;
            textOut.Size = new Size(1215, 310);
            textOut.TabIndex = 0;
            // 
            // tabDoc
            // 
            tabDoc.Controls.Add(browser);
            tabDoc.Controls.Add(panel4);
            tabDoc.Location = new Point(4, 28);
            tabDoc.Margin = new Padding(2);
            tabDoc.Name = "tabDoc";
            tabDoc.Size = new Size(1219, 314);
            tabDoc.TabIndex = 3;
            tabDoc.Text = "Documentation";
            tabDoc.UseVisualStyleBackColor = true;
            // 
            // browser
            // 
            browser.AllowExternalDrop = true;
            browser.CreationProperties = null;
            browser.DefaultBackgroundColor = Color.White;
            browser.Dock = DockStyle.Fill;
            browser.Location = new Point(0, 48);
            browser.Name = "browser";
            browser.Size = new Size(1219, 266);
            browser.TabIndex = 2;
            browser.ZoomFactor = 1D;
            // 
            // panel4
            // 
            panel4.Dock = DockStyle.Top;
            panel4.Location = new Point(0, 0);
            panel4.Margin = new Padding(2);
            panel4.Name = "panel4";
            panel4.Size = new Size(1219, 48);
            panel4.TabIndex = 1;
            // 
            // toolStrip2
            // 
            toolStrip2.GripStyle = ToolStripGripStyle.Hidden;
            toolStrip2.ImageScalingSize = new Size(24, 24);
            toolStrip2.Items.AddRange(new ToolStripItem[] { toolStripSeparator3, menuSettings, buttonDiff });
            toolStrip2.LayoutStyle = ToolStripLayoutStyle.HorizontalStackWithOverflow;
            toolStrip2.Location = new Point(0, 44);
            toolStrip2.Name = "toolStrip2";
            toolStrip2.Padding = new Padding(0, 0, 2, 0);
            toolStrip2.Size = new Size(1227, 52);
            toolStrip2.TabIndex = 4;
            toolStrip2.Text = "toolStrip2";
            // 
            // toolStripSeparator3
            // 
            toolStripSeparator3.Name = "toolStripSeparator3";
            toolStripSeparator3.Size = new Size(6, 52);
            // 
            // menuSettings
            // 
            menuSettings.Alignment = ToolStripItemAlignment.Right;
            menuSettings.BackColor = Color.Transparent;
            menuSettings.DropDownItems.AddRange(new ToolStripItem[] { menuInfo, menuOpenSettings });
            menuSettings.Image = (Image)resources.GetObject("menuSettings.Image");
            menuSettings.ImageTransparentColor = Color.Magenta;
            menuSettings.Margin = new Padding(8);
            menuSettings.Name = "menuSettings";
            menuSettings.Padding = new Padding(8, 4, 8, 4);
            menuSettings.Size = new Size(106, 36);
            menuSettings.Text = "  && INFO";
            // 
            // menuInfo
            // 
            menuInfo.DisplayStyle = ToolStripItemDisplayStyle.Text;
            menuInfo.Name = "menuInfo";
            menuInfo.Size = new Size(180, 22);
            menuInfo.Text = "INFO ...";
            menuInfo.Click += menuInfo_Click;
            // 
            // menuOpenSettings
            // 
            menuOpenSettings.Name = "menuOpenSettings";
            menuOpenSettings.Size = new Size(180, 22);
            menuOpenSettings.Text = "SETTINGS ...";
            menuOpenSettings.Click += menuOpenSettings_Click;
            // 
            // buttonDiff
            // 
            buttonDiff.Alignment = ToolStripItemAlignment.Right;
            buttonDiff.BackColor = Color.FromArgb(233, 63, 46);
            buttonDiff.Font = new Font("Segoe UI Semibold", 9F, FontStyle.Bold);
            buttonDiff.ForeColor = Color.White;
            buttonDiff.ImageTransparentColor = Color.Magenta;
            buttonDiff.Margin = new Padding(3, 8, 10, 8);
            buttonDiff.Name = "buttonDiff";
            buttonDiff.Padding = new Padding(8, 4, 8, 4);
            buttonDiff.Size = new Size(90, 36);
            buttonDiff.Text = "   COMPARE";
            buttonDiff.TextAlign = ContentAlignment.MiddleLeft;
            buttonDiff.ToolTipText = "Compare Databases";
            buttonDiff.Click += buttonCompare_Click;
            // 
            // Form1
            // 
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(1227, 464);
            Controls.Add(tabControl1);
            Controls.Add(toolStrip2);
            Controls.Add(toolStrip1);
            Controls.Add(statusStrip1);
            Icon = (Icon)resources.GetObject("$this.Icon");
            Name = "Form1";
            Text = "SoaScape DIFF";
            Shown += Form1_Shown;
            toolStrip1.ResumeLayout(false);
            toolStrip1.PerformLayout();
            tabControl1.ResumeLayout(false);
            tabDatabases.ResumeLayout(false);
            splitContainer1.Panel1.ResumeLayout(false);
            splitContainer1.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)splitContainer1).EndInit();
            splitContainer1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)gridHousekeeping1).EndInit();
            panel1.ResumeLayout(false);
            panel1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)gridHousekeeping2).EndInit();
            panel2.ResumeLayout(false);
            panel2.PerformLayout();
            panel3.ResumeLayout(false);
            panel3.PerformLayout();
            tabBackup.ResumeLayout(false);
            tabBackup.PerformLayout();
            menuBackupTree.ResumeLayout(false);
            tabOutput.ResumeLayout(false);
            tabOutput.PerformLayout();
            tabDoc.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)browser).EndInit();
            toolStrip2.ResumeLayout(false);
            toolStrip2.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion
        private ToolStrip toolStrip1;
        private StatusStrip statusStrip1;
        private TabControl tabControl1;
        private TabPage tabBackup;
        private TabPage tabOutput;
        private TabPage tabDatabases;
        private ToolStripLabel labelFile1;
        private ToolStripButton buttonFile1;
        private ToolStripLabel labelFile2;
        private ToolStripButton buttonFile2;
        private ToolStripButton toolSaveDB;
        private Label labelDirName;
        private Label label1;
        private Label labelForeign;
        private ListBox listBoxForeign;
        private TextBox textOut;
        private ToolStripButton buttonSwitch;

        private Panel panel3;
        private SplitContainer splitContainer1;
        private DataGridView gridHousekeeping1;
        private DataGridViewTextBoxColumn pName;
        private DataGridViewTextBoxColumn value;
        private Panel panel1;
        private Label label2;
        private DataGridView gridHousekeeping2;
        private DataGridViewTextBoxColumn dataGridViewTextBoxColumn1;
        private DataGridViewTextBoxColumn dataGridViewTextBoxColumn2;
        private Panel panel2;
        private Label label3;
        private Label labelComparison;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripSeparator toolStripSeparator2;
        private TreeView treeBackups;
        private ContextMenuStrip menuBackupTree;
        private ToolStripMenuItem menuBackupFile2;
        private ToolStripMenuItem menuBackupFile1;
        private TabPage tabDoc;
        private Panel panel4;
        private Microsoft.Web.WebView2.WinForms.WebView2 browser;
        private ToolStrip toolStrip2;
        private ToolStripSeparator toolStripSeparator3;
        private ToolStripButton buttonDiff;
        private ToolStripDropDownButton menuSettings;
        private ToolStripMenuItem menuInfo;
        private ToolStripMenuItem menuOpenSettings;
        private ToolStripSeparator toolStripSeparator4;
    }
}
