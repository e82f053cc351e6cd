namespace DRASANEX.GameTalkViewer
{
    partial class TargetManagerDialog
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;

        /// <summary>
        /// Constructor for the Target Manager dialog.
        /// </summary>
        public TargetManagerDialog()
        {
            InitializeComponent();
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this._ButtonDone = new System.Windows.Forms.Button();
            this._ListViewTargets = new System.Windows.Forms.ListView();
            this._ColumnHeaderTarget = new System.Windows.Forms.ColumnHeader();
            this._ColumnHeaderPlatform = new System.Windows.Forms.ColumnHeader();
            this._ColumnHeaderDnsName = new System.Windows.Forms.ColumnHeader();
            this._ColumnHeaderIpAddress = new System.Windows.Forms.ColumnHeader();
            this._ColumnHeaderPort = new System.Windows.Forms.ColumnHeader();
            this._ColumnHeaderAutoResolve = new System.Windows.Forms.ColumnHeader();
            this._ButtonAdd = new System.Windows.Forms.Button();
            this._ButtonRemove = new System.Windows.Forms.Button();
            this._TextBoxDnsName = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this._ComboBoxTargetName = new System.Windows.Forms.ComboBox();
            this.label3 = new System.Windows.Forms.Label();
            this._TextBoxPort = new System.Windows.Forms.TextBox();
            this.label4 = new System.Windows.Forms.Label();
            this._TextBoxIpAddress = new System.Windows.Forms.TextBox();
            this._ComboBoxPlatform = new System.Windows.Forms.ComboBox();
            this.label5 = new System.Windows.Forms.Label();
            this._ButtonUpdate = new System.Windows.Forms.Button();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this._CheckBoxAutoResolve = new System.Windows.Forms.CheckBox();
            this.mButtonEdit = new System.Windows.Forms.Button();
            this.mButtonUpdate = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // _ButtonDone
            // 
            this._ButtonDone.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
            this._ButtonDone.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this._ButtonDone.Location = new System.Drawing.Point(675, 338);
            this._ButtonDone.Name = "_ButtonDone";
            this._ButtonDone.Size = new System.Drawing.Size(75, 23);
            this._ButtonDone.TabIndex = 8;
            this._ButtonDone.Text = "Done";
            this._ButtonDone.Click += new System.EventHandler(this.ButtonDone_Click);
            // 
            // _ListViewTargets
            // 
            this._ListViewTargets.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this._ListViewTargets.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this._ColumnHeaderTarget,
            this._ColumnHeaderPlatform,
            this._ColumnHeaderDnsName,
            this._ColumnHeaderIpAddress,
            this._ColumnHeaderPort,
            this._ColumnHeaderAutoResolve});
            this._ListViewTargets.FullRowSelect = true;
            this._ListViewTargets.GridLines = true;
            this._ListViewTargets.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this._ListViewTargets.HideSelection = false;
            this._ListViewTargets.Location = new System.Drawing.Point(4, 166);
            this._ListViewTargets.Name = "_ListViewTargets";
            this._ListViewTargets.Size = new System.Drawing.Size(665, 152);
            this._ListViewTargets.TabIndex = 6;
            this._ListViewTargets.UseCompatibleStateImageBehavior = false;
            this._ListViewTargets.View = System.Windows.Forms.View.Details;
            this._ListViewTargets.SelectedIndexChanged += new System.EventHandler(this.ListViewTargets_SelectedIndexChanged);
            // 
            // _ColumnHeaderTarget
            // 
            this._ColumnHeaderTarget.Text = "Target";
            this._ColumnHeaderTarget.Width = 93;
            // 
            // _ColumnHeaderPlatform
            // 
            this._ColumnHeaderPlatform.Text = "Platform";
            this._ColumnHeaderPlatform.Width = 110;
            // 
            // _ColumnHeaderDnsName
            // 
            this._ColumnHeaderDnsName.Text = "DNS Name";
            this._ColumnHeaderDnsName.Width = 120;
            // 
            // _ColumnHeaderIpAddress
            // 
            this._ColumnHeaderIpAddress.Text = "Ip Address";
            this._ColumnHeaderIpAddress.Width = 120;
            // 
            // _ColumnHeaderPort
            // 
            this._ColumnHeaderPort.Text = "Port";
            // 
            // _ColumnHeaderAutoResolve
            // 
            this._ColumnHeaderAutoResolve.Text = "Auto-Resolve IP-Address";
            this._ColumnHeaderAutoResolve.Width = 135;
            // 
            // _ButtonAdd
            // 
            this._ButtonAdd.Enabled = false;
            this._ButtonAdd.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this._ButtonAdd.Location = new System.Drawing.Point(484, 129);
            this._ButtonAdd.Name = "_ButtonAdd";
            this._ButtonAdd.Size = new System.Drawing.Size(75, 23);
            this._ButtonAdd.TabIndex = 5;
            this._ButtonAdd.Text = "Add";
            this._ButtonAdd.Click += new System.EventHandler(this.ButtonAdd_Click);
            // 
            // _ButtonRemove
            // 
            this._ButtonRemove.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
            this._ButtonRemove.Enabled = false;
            this._ButtonRemove.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this._ButtonRemove.Location = new System.Drawing.Point(675, 295);
            this._ButtonRemove.Name = "_ButtonRemove";
            this._ButtonRemove.Size = new System.Drawing.Size(75, 23);
            this._ButtonRemove.TabIndex = 7;
            this._ButtonRemove.Text = "Remove";
            this._ButtonRemove.Click += new System.EventHandler(this.ButtonRemove_Click);
            // 
            // _TextBoxDnsName
            // 
            this._TextBoxDnsName.Location = new System.Drawing.Point(268, 55);
            this._TextBoxDnsName.Name = "_TextBoxDnsName";
            this._TextBoxDnsName.Size = new System.Drawing.Size(144, 20);
            this._TextBoxDnsName.TabIndex = 2;
            this._TextBoxDnsName.KeyUp += new System.Windows.Forms.KeyEventHandler(this.TextBoxDnsName_KeyUp);
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(24, 55);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(244, 23);
            this.label1.TabIndex = 8;
            this.label1.Text = "DNS name or IP Address of the console:";
            this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(24, 4);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(244, 23);
            this.label2.TabIndex = 7;
            this.label2.Text = "Target name:";
            this.label2.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // groupBox1
            // 
            this.groupBox1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBox1.Location = new System.Drawing.Point(4, 152);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(746, 8);
            this.groupBox1.TabIndex = 10;
            this.groupBox1.TabStop = false;
            // 
            // _ComboBoxTargetName
            // 
            this._ComboBoxTargetName.Location = new System.Drawing.Point(268, 4);
            this._ComboBoxTargetName.Name = "_ComboBoxTargetName";
            this._ComboBoxTargetName.Size = new System.Drawing.Size(144, 21);
            this._ComboBoxTargetName.TabIndex = 0;
            this._ComboBoxTargetName.SelectedIndexChanged += new System.EventHandler(this.ComboBoxTargetName_SelectedIndexChanged);
            this._ComboBoxTargetName.KeyUp += new System.Windows.Forms.KeyEventHandler(this._ComboBoxTargetName_KeyUp);
            // 
            // label3
            // 
            this.label3.Location = new System.Drawing.Point(24, 99);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(244, 23);
            this.label3.TabIndex = 9;
            this.label3.Text = "Port:";
            this.label3.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // _TextBoxPort
            // 
            this._TextBoxPort.Location = new System.Drawing.Point(268, 103);
            this._TextBoxPort.Name = "_TextBoxPort";
            this._TextBoxPort.Size = new System.Drawing.Size(144, 20);
            this._TextBoxPort.TabIndex = 4;
            this._TextBoxPort.TextChanged += new System.EventHandler(this._TextBoxPort_TextChanged);
            // 
            // label4
            // 
            this.label4.Location = new System.Drawing.Point(24, 75);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(244, 23);
            this.label4.TabIndex = 12;
            this.label4.Text = "IP Address of the console:";
            this.label4.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // _TextBoxIpAddress
            // 
            this._TextBoxIpAddress.Location = new System.Drawing.Point(268, 79);
            this._TextBoxIpAddress.Name = "_TextBoxIpAddress";
            this._TextBoxIpAddress.Size = new System.Drawing.Size(144, 20);
            this._TextBoxIpAddress.TabIndex = 3;
            this._TextBoxIpAddress.TextChanged += new System.EventHandler(this._TextBoxIpAddress_TextChanged);
            // 
            // _ComboBoxPlatform
            // 
            this._ComboBoxPlatform.FormattingEnabled = true;
            this._ComboBoxPlatform.Items.AddRange(new object[] {
            "xenon",
            "xbox",
            "ps2",
            "ps3",
            "gamecube",
            "revolution",
            "pc"});
            this._ComboBoxPlatform.Location = new System.Drawing.Point(269, 29);
            this._ComboBoxPlatform.Name = "_ComboBoxPlatform";
            this._ComboBoxPlatform.Size = new System.Drawing.Size(143, 21);
            this._ComboBoxPlatform.TabIndex = 1;
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(219, 32);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(48, 13);
            this.label5.TabIndex = 14;
            this.label5.Text = "Platform:";
            // 
            // _ButtonUpdate
            // 
            this._ButtonUpdate.Location = new System.Drawing.Point(418, 79);
            this._ButtonUpdate.Name = "_ButtonUpdate";
            this._ButtonUpdate.Size = new System.Drawing.Size(117, 23);
            this._ButtonUpdate.TabIndex = 15;
            this._ButtonUpdate.Text = "Lookup IP Address";
            this._ButtonUpdate.UseVisualStyleBackColor = true;
            this._ButtonUpdate.Click += new System.EventHandler(this._ButtonUpdate_Click);
            // 
            // groupBox2
            // 
            this.groupBox2.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBox2.Location = new System.Drawing.Point(4, 324);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(746, 8);
            this.groupBox2.TabIndex = 11;
            this.groupBox2.TabStop = false;
            // 
            // _CheckBoxAutoResolve
            // 
            this._CheckBoxAutoResolve.AutoSize = true;
            this._CheckBoxAutoResolve.Checked = true;
            this._CheckBoxAutoResolve.CheckState = System.Windows.Forms.CheckState.Checked;
            this._CheckBoxAutoResolve.Location = new System.Drawing.Point(269, 129);
            this._CheckBoxAutoResolve.Name = "_CheckBoxAutoResolve";
            this._CheckBoxAutoResolve.Size = new System.Drawing.Size(162, 17);
            this._CheckBoxAutoResolve.TabIndex = 16;
            this._CheckBoxAutoResolve.Text = "Auto-Resolve (of IP-Address)";
            this._CheckBoxAutoResolve.UseVisualStyleBackColor = true;
            // 
            // mButtonEdit
            // 
            this.mButtonEdit.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.mButtonEdit.Location = new System.Drawing.Point(675, 266);
            this.mButtonEdit.Name = "mButtonEdit";
            this.mButtonEdit.Size = new System.Drawing.Size(75, 23);
            this.mButtonEdit.TabIndex = 17;
            this.mButtonEdit.Text = "Edit";
            this.mButtonEdit.UseVisualStyleBackColor = true;
            this.mButtonEdit.Click += new System.EventHandler(this.mButtonEdit_Click);
            // 
            // mButtonUpdate
            // 
            this.mButtonUpdate.Enabled = false;
            this.mButtonUpdate.Location = new System.Drawing.Point(565, 129);
            this.mButtonUpdate.Name = "mButtonUpdate";
            this.mButtonUpdate.Size = new System.Drawing.Size(75, 23);
            this.mButtonUpdate.TabIndex = 18;
            this.mButtonUpdate.Text = "Update";
            this.mButtonUpdate.UseVisualStyleBackColor = true;
            this.mButtonUpdate.Click += new System.EventHandler(this.mButtonUpdate_Click);
            // 
            // TargetManagerDialog
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.ClientSize = new System.Drawing.Size(756, 380);
            this.ControlBox = false;
            this.Controls.Add(this.mButtonUpdate);
            this.Controls.Add(this.mButtonEdit);
            this.Controls.Add(this._CheckBoxAutoResolve);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this._ButtonUpdate);
            this.Controls.Add(this.label5);
            this.Controls.Add(this._ComboBoxPlatform);
            this.Controls.Add(this._TextBoxIpAddress);
            this.Controls.Add(this.label4);
            this.Controls.Add(this._TextBoxPort);
            this.Controls.Add(this._TextBoxDnsName);
            this.Controls.Add(this.label3);
            this.Controls.Add(this._ComboBoxTargetName);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this._ButtonRemove);
            this.Controls.Add(this._ButtonAdd);
            this.Controls.Add(this._ListViewTargets);
            this.Controls.Add(this._ButtonDone);
            this.Controls.Add(this.groupBox1);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(608, 363);
            this.Name = "TargetManagerDialog";
            this.ShowInTaskbar = false;
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Show;
            this.Text = "Target Manager";
            this.Load += new System.EventHandler(this.TargetManagerDialog_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Button _ButtonDone;
        private System.Windows.Forms.Button _ButtonRemove;
        private System.Windows.Forms.Button _ButtonAdd;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.ListView _ListViewTargets;
        private System.Windows.Forms.ColumnHeader _ColumnHeaderTarget;
        private System.Windows.Forms.ColumnHeader _ColumnHeaderDnsName;
        private System.Windows.Forms.ColumnHeader _ColumnHeaderIpAddress;
        private System.Windows.Forms.ColumnHeader _ColumnHeaderPort;
        private System.Windows.Forms.ColumnHeader _ColumnHeaderAutoResolve;
        private System.Windows.Forms.ColumnHeader _ColumnHeaderPlatform;
        private System.Windows.Forms.TextBox _TextBoxDnsName;
        private System.Windows.Forms.TextBox _TextBoxPort;
        private System.Windows.Forms.TextBox _TextBoxIpAddress;
        private System.Windows.Forms.ComboBox _ComboBoxTargetName;
        private System.Windows.Forms.ComboBox _ComboBoxPlatform;
        private System.Windows.Forms.Button _ButtonUpdate;
        private System.Windows.Forms.CheckBox _CheckBoxAutoResolve;
        private System.Windows.Forms.Button mButtonEdit;
        private System.Windows.Forms.Button mButtonUpdate;

    }
}
