/*
 * Provides a window for backing up the phone system, restoring it from a zip archive and
 * generating a support information file. Each button hands its job to a BkUpRController, which
 * reports back through the BkRInterface members: progress bars, two message lists, a rich-text
 * status box and message boxes. Most of those members marshal their work onto the UI thread with
 * BeginInvoke. DisableControls runs before each job starts, and OperationFinished re-enables
 * controls when the controller calls OperationCompleted. Command-line arguments are applied in
 * OnLoad and can fill a path box and start a backup or restore straight away.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using GenericUtilsNet;
using LoggerNet;

namespace BackupAndRestoreDb
{
    public class BackUpRestoreForm : Form, BkRInterface
    {
        /// <summary>
        /// Created in the constructor and left null if its constructor throws; in that case
        /// _connError is set and OnLoad disables the top-level controls.
        /// </summary>
        BkUpRController _controller;
        /// <summary>
        /// Non-null only when creating the controller failed; OnLoad puts it in the window title.
        /// </summary>
        string _connError;
        /// <summary>
        /// Kept from the constructor so LoadArgs can run in OnLoad, once the controls and list
        /// columns exist.
        /// </summary>
        string[] _args;

        /// <summary>
        /// Set from command-line arguments; when true, OperationFinished calls Application.Exit.
        /// </summary>
        bool _exitOnClose;
        /// <summary>
        /// Set by an argument containing "activesync" and read by the controller through the
        /// ActiveSync property.
        /// </summary>
        bool _activeSync;
        /// <summary>
        /// Holds the thread returned by the last controller call; this file only assigns it.
        /// </summary>
        Thread _lastRunningTh;

        #region form elements
        System.ComponentModel.IContainer components = null;
        private GroupBox groupBox1;
        private Button backupDbButton;
        private CheckBox callRecordingCheckBox;
        private CheckBox voiceMailcheckBox;
        private CheckBox voicePromptcheckBox;
        private GroupBox groupBox2;
        private Button restoreDbButton;
        private Button browseButton;
        private TextBox restoreTextBox;
        private Button borwseBackButton;
        private TextBox backUpTextBox;
        private ListView dbListView;
        private GroupBox groupBox3;
        private Label label1;
        private GroupBox groupBox4;
        private Label label3;
        private ListView filesListView;
        private Label tableProgressLabel;
        private ProgressBar tableProgressBar;
        private Button exitButton;
        private RichTextBox statusTextBox;
        private Label filesProgresLabel;
        private ProgressBar filesPogressBar;
        private Button genSupInfobutton;
        private TextBox genSuptextBox;
        private Button browseGenSupButton;
        private CheckBox callHistoryCheckBox;
        private CheckBox firmwareCheckBox;
        #endregion

        #region hel methods
        protected override void Dispose( bool disposing )
        {
            if( disposing )
            {
                if( components != null )
                {
                    components.Dispose();
                }
            }
            base.Dispose( disposing );
        }

        private void InitializeComponent()
        {
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(BackUpRestoreForm));
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.firmwareCheckBox = new System.Windows.Forms.CheckBox();
			this.callHistoryCheckBox = new System.Windows.Forms.CheckBox();
			this.borwseBackButton = new System.Windows.Forms.Button();
			this.backUpTextBox = new System.Windows.Forms.TextBox();
			this.backupDbButton = new System.Windows.Forms.Button();
			this.callRecordingCheckBox = new System.Windows.Forms.CheckBox();
			this.voiceMailcheckBox = new System.Windows.Forms.CheckBox();
			this.voicePromptcheckBox = new System.Windows.Forms.CheckBox();
			this.groupBox2 = new System.Windows.Forms.GroupBox();
			this.restoreDbButton = new System.Windows.Forms.Button();
			this.browseButton = new System.Windows.Forms.Button();
			this.restoreTextBox = new System.Windows.Forms.TextBox();
			this.dbListView = new System.Windows.Forms.ListView();
			this.groupBox3 = new System.Windows.Forms.GroupBox();
			this.tableProgressLabel = new System.Windows.Forms.Label();
			this.tableProgressBar = new System.Windows.Forms.ProgressBar();
			this.label1 = new System.Windows.Forms.Label();
			this.groupBox4 = new System.Windows.Forms.GroupBox();
			this.filesProgresLabel = new System.Windows.Forms.Label();
			this.filesPogressBar = new System.Windows.Forms.ProgressBar();
			this.label3 = new System.Windows.Forms.Label();
			this.filesListView = new System.Windows.Forms.ListView();
			this.exitButton = new System.Windows.Forms.Button();
			this.statusTextBox = new System.Windows.Forms.RichTextBox();
			this.genSupInfobutton = new System.Windows.Forms.Button();
			this.genSuptextBox = new System.Windows.Forms.TextBox();
			this.browseGenSupButton = new System.Windows.Forms.Button();
			this.groupBox1.SuspendLayout();
			this.groupBox2.SuspendLayout();
			this.groupBox3.SuspendLayout();
			this.groupBox4.SuspendLayout();
			this.SuspendLayout();
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.Add(this.firmwareCheckBox);
			this.groupBox1.Controls.Add(this.callHistoryCheckBox);
			this.groupBox1.Controls.Add(this.borwseBackButton);
			this.groupBox1.Controls.Add(this.backUpTextBox);
			this.groupBox1.Controls.Add(this.backupDbButton);
			this.groupBox1.Controls.Add(this.callRecordingCheckBox);
			this.groupBox1.Controls.Add(this.voiceMailcheckBox);
			this.groupBox1.Controls.Add(this.voicePromptcheckBox);
			this.groupBox1.Location = new System.Drawing.Point(12, 12);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(350, 200);
			this.groupBox1.TabIndex = 0;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Back up phone system";
			// 
			// firmwareCheckBox
			// 
			this.firmwareCheckBox.Location = new System.Drawing.Point(6, 118);
			this.firmwareCheckBox.Name = "firmwareCheckBox";
			this.firmwareCheckBox.Size = new System.Drawing.Size(338, 19);
			this.firmwareCheckBox.TabIndex = 5;
			this.firmwareCheckBox.Text = "Include contents of Firmware Folder";
			this.firmwareCheckBox.UseVisualStyleBackColor = true;
			// 
			// callHistoryCheckBox
			// 
			this.callHistoryCheckBox.Location = new System.Drawing.Point(6, 93);
			this.callHistoryCheckBox.Name = "callHistoryCheckBox";
			this.callHistoryCheckBox.Size = new System.Drawing.Size(338, 19);
			this.callHistoryCheckBox.TabIndex = 4;
			this.callHistoryCheckBox.Text = "Include call history";
			this.callHistoryCheckBox.UseVisualStyleBackColor = true;
			// 
			// borwseBackButton
			// 
			this.borwseBackButton.Location = new System.Drawing.Point(274, 139);
			this.borwseBackButton.Name = "borwseBackButton";
			this.borwseBackButton.Size = new System.Drawing.Size(61, 23);
			this.borwseBackButton.TabIndex = 7;
			this.borwseBackButton.Text = "Browse...";
			this.borwseBackButton.UseVisualStyleBackColor = true;
			this.borwseBackButton.Click += new System.EventHandler(this.borwseBackButton_Click);
			// 
			// backUpTextBox
			// 
			this.backUpTextBox.AllowDrop = true;
			this.backUpTextBox.Location = new System.Drawing.Point(6, 141);
			this.backUpTextBox.Name = "backUpTextBox";
			this.backUpTextBox.ReadOnly = true;
			this.backUpTextBox.Size = new System.Drawing.Size(265, 20);
			this.backUpTextBox.TabIndex = 6;
			this.backUpTextBox.DragDrop += new System.Windows.Forms.DragEventHandler(this.textBox_DragDrop);
			this.backUpTextBox.DragEnter += new System.Windows.Forms.DragEventHandler(this.textBox_DragEnter);
			this.backUpTextBox.TextChanged += new System.EventHandler(this.backUpTextBox_TextChanged);
			// 
			// backupDbButton
			// 
			this.backupDbButton.Enabled = false;
			this.backupDbButton.Location = new System.Drawing.Point(7, 167);
			this.backupDbButton.Name = "backupDbButton";
			this.backupDbButton.Size = new System.Drawing.Size(109, 23);
			this.backupDbButton.TabIndex = 8;
			this.backupDbButton.Text = "Backup Database";
			this.backupDbButton.UseVisualStyleBackColor = true;
			this.backupDbButton.Click += new System.EventHandler(this.backupDbButton_Click);
			// 
			// callRecordingCheckBox
			// 
			this.callRecordingCheckBox.Location = new System.Drawing.Point(6, 68);
			this.callRecordingCheckBox.Name = "callRecordingCheckBox";
			this.callRecordingCheckBox.Size = new System.Drawing.Size(338, 19);
			this.callRecordingCheckBox.TabIndex = 3;
			this.callRecordingCheckBox.Text = "Include call recordings";
			this.callRecordingCheckBox.UseVisualStyleBackColor = true;
			// 
			// voiceMailcheckBox
			// 
			this.voiceMailcheckBox.Location = new System.Drawing.Point(6, 43);
			this.voiceMailcheckBox.Name = "voiceMailcheckBox";
			this.voiceMailcheckBox.Size = new System.Drawing.Size(338, 19);
			this.voiceMailcheckBox.TabIndex = 2;
			this.voiceMailcheckBox.Text = "Include voice mails";
			this.voiceMailcheckBox.UseVisualStyleBackColor = true;
			// 
			// voicePromptcheckBox
			// 
			this.voicePromptcheckBox.Location = new System.Drawing.Point(6, 18);
			this.voicePromptcheckBox.Name = "voicePromptcheckBox";
			this.voicePromptcheckBox.Size = new System.Drawing.Size(338, 19);
			this.voicePromptcheckBox.TabIndex = 1;
			this.voicePromptcheckBox.Text = "Include voice prompts and music on hold";
			this.voicePromptcheckBox.UseVisualStyleBackColor = true;
			// 
			// groupBox2
			// 
			this.groupBox2.Controls.Add(this.restoreDbButton);
			this.groupBox2.Controls.Add(this.browseButton);
			this.groupBox2.Controls.Add(this.restoreTextBox);
			this.groupBox2.Location = new System.Drawing.Point(12, 218);
			this.groupBox2.Name = "groupBox2";
			this.groupBox2.Size = new System.Drawing.Size(350, 77);
			this.groupBox2.TabIndex = 9;
			this.groupBox2.TabStop = false;
			this.groupBox2.Text = "Restore Phone System";
			// 
			// restoreDbButton
			// 
			this.restoreDbButton.Enabled = false;
			this.restoreDbButton.Location = new System.Drawing.Point(7, 45);
			this.restoreDbButton.Name = "restoreDbButton";
			this.restoreDbButton.Size = new System.Drawing.Size(107, 23);
			this.restoreDbButton.TabIndex = 12;
			this.restoreDbButton.Text = "Restore Database";
			this.restoreDbButton.UseVisualStyleBackColor = true;
			this.restoreDbButton.Click += new System.EventHandler(this.restoreDbButton_Click);
			// 
			// browseButton
			// 
			this.browseButton.Location = new System.Drawing.Point(274, 19);
			this.browseButton.Name = "browseButton";
			this.browseButton.Size = new System.Drawing.Size(61, 23);
			this.browseButton.TabIndex = 11;
			this.browseButton.Text = "Browse...";
			this.browseButton.UseVisualStyleBackColor = true;
			this.browseButton.Click += new System.EventHandler(this.browseButton_Click);
			// 
			// restoreTextBox
			// 
			this.restoreTextBox.AllowDrop = true;
			this.restoreTextBox.Location = new System.Drawing.Point(6, 21);
			this.restoreTextBox.Name = "restoreTextBox";
			this.restoreTextBox.ReadOnly = true;
			this.restoreTextBox.Size = new System.Drawing.Size(265, 20);
			this.restoreTextBox.TabIndex = 10;
			this.restoreTextBox.DragDrop += new System.Windows.Forms.DragEventHandler(this.textBox_DragDrop);
			this.restoreTextBox.DragEnter += new System.Windows.Forms.DragEventHandler(this.textBox_DragEnter);
			this.restoreTextBox.TextChanged += new System.EventHandler(this.restoreTextBox_TextChanged);
			// 
			// dbListView
			// 
			this.dbListView.Location = new System.Drawing.Point(6, 35);
			this.dbListView.MultiSelect = false;
			this.dbListView.Name = "dbListView";
			this.dbListView.Size = new System.Drawing.Size(363, 131);
			this.dbListView.TabIndex = 19;
			this.dbListView.UseCompatibleStateImageBehavior = false;
			this.dbListView.View = System.Windows.Forms.View.Details;
			// 
			// groupBox3
			// 
			this.groupBox3.Controls.Add(this.tableProgressLabel);
			this.groupBox3.Controls.Add(this.tableProgressBar);
			this.groupBox3.Controls.Add(this.label1);
			this.groupBox3.Controls.Add(this.dbListView);
			this.groupBox3.Location = new System.Drawing.Point(368, 12);
			this.groupBox3.Name = "groupBox3";
			this.groupBox3.Size = new System.Drawing.Size(390, 200);
			this.groupBox3.TabIndex = 14;
			this.groupBox3.TabStop = false;
			this.groupBox3.Text = "Status";
			// 
			// tableProgressLabel
			// 
			this.tableProgressLabel.Location = new System.Drawing.Point(6, 177);
			this.tableProgressLabel.Name = "tableProgressLabel";
			this.tableProgressLabel.Size = new System.Drawing.Size(122, 13);
			this.tableProgressLabel.TabIndex = 16;
			this.tableProgressLabel.Text = "tableProgressLabel";
			this.tableProgressLabel.Visible = false;
			// 
			// tableProgressBar
			// 
			this.tableProgressBar.Location = new System.Drawing.Point(136, 173);
			this.tableProgressBar.Name = "tableProgressBar";
			this.tableProgressBar.Size = new System.Drawing.Size(158, 17);
			this.tableProgressBar.TabIndex = 15;
			this.tableProgressBar.Visible = false;
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(6, 18);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(115, 13);
			this.label1.TabIndex = 14;
			this.label1.Text = "DB Operations";
			// 
			// groupBox4
			// 
			this.groupBox4.Controls.Add(this.filesProgresLabel);
			this.groupBox4.Controls.Add(this.filesPogressBar);
			this.groupBox4.Controls.Add(this.label3);
			this.groupBox4.Controls.Add(this.filesListView);
			this.groupBox4.Location = new System.Drawing.Point(368, 218);
			this.groupBox4.Name = "groupBox4";
			this.groupBox4.Size = new System.Drawing.Size(390, 200);
			this.groupBox4.TabIndex = 15;
			this.groupBox4.TabStop = false;
			this.groupBox4.Text = "Status";
			// 
			// filesProgresLabel
			// 
			this.filesProgresLabel.Location = new System.Drawing.Point(6, 177);
			this.filesProgresLabel.Name = "filesProgresLabel";
			this.filesProgresLabel.Size = new System.Drawing.Size(122, 13);
			this.filesProgresLabel.TabIndex = 17;
			this.filesProgresLabel.Text = "label2";
			this.filesProgresLabel.Visible = false;
			// 
			// filesPogressBar
			// 
			this.filesPogressBar.Location = new System.Drawing.Point(136, 173);
			this.filesPogressBar.Name = "filesPogressBar";
			this.filesPogressBar.Size = new System.Drawing.Size(158, 17);
			this.filesPogressBar.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
			this.filesPogressBar.TabIndex = 16;
			this.filesPogressBar.Visible = false;
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(6, 18);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(115, 13);
			this.label3.TabIndex = 15;
			this.label3.Text = "Files Operations";
			// 
			// filesListView
			// 
			this.filesListView.Location = new System.Drawing.Point(6, 35);
			this.filesListView.MultiSelect = false;
			this.filesListView.Name = "filesListView";
			this.filesListView.Size = new System.Drawing.Size(363, 131);
			this.filesListView.TabIndex = 20;
			this.filesListView.UseCompatibleStateImageBehavior = false;
			this.filesListView.View = System.Windows.Forms.View.Details;
			// 
			// exitButton
			// 
			this.exitButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.exitButton.Location = new System.Drawing.Point(286, 387);
			this.exitButton.Name = "exitButton";
			this.exitButton.Size = new System.Drawing.Size(75, 31);
			this.exitButton.TabIndex = 15;
			this.exitButton.Text = "Exit";
			this.exitButton.UseVisualStyleBackColor = true;
			this.exitButton.Click += new System.EventHandler(this.exitButton_Click);
			// 
			// statusTextBox
			// 
			this.statusTextBox.BackColor = System.Drawing.SystemColors.Window;
			this.statusTextBox.Location = new System.Drawing.Point(12, 301);
			this.statusTextBox.Name = "statusTextBox";
			this.statusTextBox.ReadOnly = true;
			this.statusTextBox.ScrollBars = System.Windows.Forms.RichTextBoxScrollBars.Vertical;
			this.statusTextBox.Size = new System.Drawing.Size(271, 117);
			this.statusTextBox.TabIndex = 14;
			this.statusTextBox.Text = "";
			this.statusTextBox.LinkClicked += new System.Windows.Forms.LinkClickedEventHandler(this.statusTextBox_LinkClicked);
			// 
			// genSupInfobutton
			// 
			this.genSupInfobutton.Enabled = false;
			this.genSupInfobutton.Location = new System.Drawing.Point(12, 425);
			this.genSupInfobutton.Name = "genSupInfobutton";
			this.genSupInfobutton.Size = new System.Drawing.Size(109, 23);
			this.genSupInfobutton.TabIndex = 16;
			this.genSupInfobutton.Text = "Generate Support";
			this.genSupInfobutton.UseVisualStyleBackColor = true;
			this.genSupInfobutton.Click += new System.EventHandler(this.genSupInfobutton_Click);
			// 
			// genSuptextBox
			// 
			this.genSuptextBox.AllowDrop = true;
			this.genSuptextBox.Location = new System.Drawing.Point(127, 427);
			this.genSuptextBox.Name = "genSuptextBox";
			this.genSuptextBox.ReadOnly = true;
			this.genSuptextBox.Size = new System.Drawing.Size(265, 20);
			this.genSuptextBox.TabIndex = 17;
			this.genSuptextBox.DragDrop += new System.Windows.Forms.DragEventHandler(this.textBox_DragDrop);
			this.genSuptextBox.DragEnter += new System.Windows.Forms.DragEventHandler(this.textBox_DragEnter);
			this.genSuptextBox.TextChanged += new System.EventHandler(this.genSuptextBox_TextChanged);
			// 
			// browseGenSupButton
			// 
			this.browseGenSupButton.Location = new System.Drawing.Point(398, 425);
			this.browseGenSupButton.Name = "browseGenSupButton";
			this.browseGenSupButton.Size = new System.Drawing.Size(61, 23);
			this.browseGenSupButton.TabIndex = 18;
			this.browseGenSupButton.Text = "Browse...";
			this.browseGenSupButton.UseVisualStyleBackColor = true;
			this.browseGenSupButton.Click += new System.EventHandler(this.borwseBackButton_Click);
			// 
			// BackUpRestoreForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(770, 455);
			this.Controls.Add(this.browseGenSupButton);
			this.Controls.Add(this.genSuptextBox);
			this.Controls.Add(this.genSupInfobutton);
			this.Controls.Add(this.statusTextBox);
			this.Controls.Add(this.exitButton);
			this.Controls.Add(this.groupBox4);
			this.Controls.Add(this.groupBox3);
			this.Controls.Add(this.groupBox2);
			this.Controls.Add(this.groupBox1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Fixed3D;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.KeyPreview = true;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "BackUpRestoreForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "BRIVOLIA Phone System Backup and Restore Tool";
			this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.BackUpRestoreForm_KeyDown);
			this.groupBox1.ResumeLayout(false);
			this.groupBox1.PerformLayout();
			this.groupBox2.ResumeLayout(false);
			this.groupBox2.PerformLayout();
			this.groupBox3.ResumeLayout(false);
			this.groupBox4.ResumeLayout(false);
			this.ResumeLayout(false);
			this.PerformLayout();

        }

        /// <summary>
        /// Any exception while building the controller is replaced by a fixed message.
        /// InitializeComponent still runs afterwards, so the form can still open and show that
        /// message.
        /// </summary>
        public BackUpRestoreForm( string[] args )
        {
            _exitOnClose = false;
            _activeSync = false;

            try
            {
                this._args = args;
                _controller = new BkUpRController( this );
            }
            catch ( Exception )
            {
                _connError = "Please setup db connnection in BackupAndRestoreDb.exe.file and restart the application";
            }

            InitializeComponent();
        }

        protected override void OnLoad( EventArgs e )
        {
            base.OnLoad( e );
            this.Hide();
            //ListView for backup process
            dbListView.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
            ColumnHeader ch = new ColumnHeader();
            // The single column fills the client area minus a vertical scroll bar, so a horizontal
            // bar only appears when a message is wider. For example, a client width of 359 with a
            // 17-pixel scroll bar gives a column of 342.
            ch.Width = this.dbListView.ClientSize.Width - SystemInformation.VerticalScrollBarWidth;
            dbListView.Columns.Add( ch );
            //ListView for files process
            filesListView.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
            ch = new ColumnHeader();
            ch.Width = this.filesListView.ClientSize.Width - SystemInformation.VerticalScrollBarWidth;
            filesListView.Columns.Add( ch );

            // Disabling the top-level controls also disables everything inside the group boxes.
            // Escape still closes the form because BackUpRestoreForm_KeyDown allows a null
            // controller.
            if (_connError != null)
            {
                this.Text = _connError;
                foreach (Control ctr in Controls)
                    ctr.Enabled = false;
            }
            else
            {
                
                string tenant = GlobalProperties.TenantName;
                string title =  "BRIVOLIA Phone System Backup and Restore Tool";
                // The tenant name is added to the title only when it is neither null nor empty.
                if (tenant != null && tenant != string.Empty)
                    Text = string.Format("{0} {1}", title, tenant);
                else
                    Text = title;

            }

            // Arguments are handled last because LoadArgs fills text boxes and may start an
            // operation, which needs the list columns created above. Without a controller they
            // are ignored and the connection error stays shown.
            if (_args.Length > 0 && _connError == null)
                LoadArgs( _args );
        }
        #endregion

        #region form events
        /// <summary>
        /// A click is ignored while the controller reports a running operation. The false argument
        /// separates a normal backup from support-file generation, which passes true.
        /// </summary>
        private void backupDbButton_Click( object sender, EventArgs e )
        {
            if (_controller.OperationInProgres())
                return;

            DisableControls();
            // DisableControls runs first, so the lists and status box are already cleared before
            // the controller starts posting new messages.
            _lastRunningTh = _controller.BkUpDB(backUpTextBox.Text, false);
        }


        /// <summary>
        /// Only the path box is set here; its TextChanged handler then enables the restore button.
        /// </summary>
        private void browseButton_Click( object sender, EventArgs e )
        {
            OpenFileDialog fd = new OpenFileDialog();
            fd.Title = "Select the restore file";
            fd.Multiselect = false;
            fd.Filter = "ZipFiles(*.zip)|*.zip";

            DialogResult res = fd.ShowDialog();
            if (res == DialogResult.OK)
            {
                restoreTextBox.Text = fd.FileName;
            }
        }

        private void genSupInfobutton_Click( object sender, EventArgs e )
        {
            // The log level is read from the General section of an ini file under the controller's
            // app data path.
            string iniPath = Path.Combine( _controller._appDataPath, @"Bin\BRIVOLIALogger.ini" );
            string logLevelStr = Inifiles.GetKeyValue( "General", "LogLevel", iniPath );
            // A missing value, or any value other than "3" after trimming, shows the warning.
            // Answering anything but Yes cancels generation.
            if ( logLevelStr == string.Empty || !logLevelStr.Trim().Equals("3") )
            {
                string mess = "The support information File is typically for use by support technicians.\n\n" +
                                "Please note that the logs being collected are not verbose and may limit their usefulness for trubleshooting purposes.\n" +
                                "If the scope of this file is for support purposes, please enable verbose logs, restart the BRIVOLIAPhoneSystem service, and replicate the issue you need to report before generating support info.\n\n" +
                                "Do you want to generate a Support Information File without verbose logs?";
                DialogResult res = MessageBox.Show( mess, "Support Information File Generator...", MessageBoxButtons.YesNo, MessageBoxIcon.Question );
                if ( res != DialogResult.Yes )
                    return;
            }
            GenerateSupportInfo();
        }

        /// <summary>
        /// Uses the same in-progress guard as backup, but passes the support path box and true to
        /// BkUpDB.
        /// </summary>
        private void GenerateSupportInfo()
        {
            if (_controller.OperationInProgres())
                return;

            DisableControls();
            _lastRunningTh = _controller.BkUpDB(genSuptextBox.Text, true);
        }

        private void restoreDbButton_Click( object sender, EventArgs e )
        {
            if ( _controller.OperationInProgres() )
                return;

            DisableControls();
            _lastRunningTh = _controller.RestoreArchive(restoreTextBox.Text);
        }

        /// <summary>
        /// Shared by the backup and support Browse buttons. Only borwseBackButton writes to
        /// backUpTextBox; any other sender writes to genSuptextBox.
        /// </summary>
        private void borwseBackButton_Click( object sender, EventArgs e )
        {
            SaveFileDialog fd = new SaveFileDialog();
            fd.Title = "Save backup as";
            fd.Filter = "ZipFiles(*.zip)|*.zip";

            DialogResult res = fd.ShowDialog();
            if ( res == DialogResult.OK )
            {
                if ( sender is Button && ( sender as Button ) == borwseBackButton )
                    backUpTextBox.Text = fd.FileName;
                else
                    genSuptextBox.Text = fd.FileName;
            }
        }
        #endregion 

        #region Set status tool

        /// <summary>
        /// Runs on the UI thread through SetProgressionValue. ProgressBar throws if the value falls
        /// outside its Minimum..Maximum range, which is 0 to 100 unless changed.
        /// </summary>
        private void SetValue( int value )
        {
            tableProgressBar.Value = value;
        }

        /// <summary>
        /// nonEnding selects Marquee for work of unknown length and Blocks for counted work. The
        /// value is reset to 0 on every call, including when the bar is being hidden.
        /// </summary>
        private void SetProgressCtrsVisible( bool visible, bool nonEnding, string text )
        {
            if ( nonEnding )
                tableProgressBar.Style = ProgressBarStyle.Marquee;
            else
                tableProgressBar.Style = ProgressBarStyle.Blocks;

            tableProgressLabel.Text = text;
            tableProgressLabel.Visible = visible;
            tableProgressBar.Visible = visible;
            tableProgressBar.Value = 0;
        }

        private void SetFilesProgressValue( int value )
        {
            filesPogressBar.Value = value;
        }

        private void SetFilesProgressVisible( bool visible, bool nonEnding, string text )
        {
            if ( nonEnding )
                filesPogressBar.Style = ProgressBarStyle.Marquee;
            else
                filesPogressBar.Style = ProgressBarStyle.Blocks;

            filesProgresLabel.Text = text;
            filesProgresLabel.Visible = visible;
            filesPogressBar.Visible = visible;
            filesPogressBar.Value = 0;
        }

        /// <summary>
        /// When a message is wider than the column, the column grows to the text width plus 10
        /// pixels so the text is not clipped. For example, a 400-pixel message gives a 410-pixel
        /// column.
        /// </summary>
        private void AddItemToDbList( string mess )
        {
            Size size = TextRenderer.MeasureText( mess, this.filesListView.Font );
            if ( size.Width > dbListView.Columns[0].Width )
            {
                dbListView.Columns[0].Width = TextRenderer.MeasureText( mess, this.filesListView.Font ).Width + 10;
            }

            dbListView.Items.Add( mess );
            // Scrolls so the newest message is in view.
            dbListView.Items[dbListView.Items.Count - 1].EnsureVisible();
        }

        /// <summary>
        /// Does the same as AddItemToDbList, but for the files list.
        /// </summary>
        private void AddItemToFilesList( string mess )
        {
            Size size = TextRenderer.MeasureText( mess, this.filesListView.Font );
            if ( size.Width > filesListView.Columns[0].Width )
            {
                filesListView.Columns[0].Width = TextRenderer.MeasureText( mess, this.filesListView.Font ).Width + 10;
            }

            filesListView.Items.Add( mess );
            filesListView.Items[filesListView.Items.Count - 1].EnsureVisible();
        }

        /// <summary>
        /// Color.Empty and a null font leave the current selection color and font unchanged. The
        /// style is always applied on top of whichever font is in effect.
        /// </summary>
        private void AddStatusMess( string mess, Color c, FontStyle style, Font f )
        {
            if ( c != Color.Empty )
                statusTextBox.SelectionColor = c;
            if ( f != null )
                statusTextBox.SelectionFont = f;

            if ( statusTextBox.SelectionFont != null )
            {
                statusTextBox.SelectionFont = new Font( statusTextBox.SelectionFont, style );
            }

            // While the box is empty, leading line breaks are stripped so the first message does
            // not start with a blank line.
            if ( statusTextBox.TextLength == 0 && mess.StartsWith( "\r\n" ) )
                mess = mess.TrimStart( '\r', '\n' );

            // Moves the caret to the end with an empty selection, so the next assignment appends
            // the text instead of replacing anything.
            statusTextBox.SelectionStart = statusTextBox.TextLength;
            statusTextBox.SelectionLength = 0;
            statusTextBox.SelectedText += mess;
        }

        /// <summary>
        /// A button is re-enabled only if its path box has text, so an action with no file chosen
        /// stays unavailable.
        /// </summary>
        private void OperationFinished()
        {
            EnableCheckBoxes( true );

            if ( backUpTextBox.Text != String.Empty )
                backupDbButton.Enabled = true;
            if ( restoreTextBox.Text != String.Empty )
                restoreDbButton.Enabled = true;
            if ( genSuptextBox.Text != string.Empty )
                genSupInfobutton.Enabled = true;

            ControlBox = true;
            exitButton.Enabled = true;

            // Exit is only requested here; the message below is still added before the message
            // loop ends.
            if ( _exitOnClose )
                Application.Exit();

            AddItemToFilesList("See the left panel for further details");
        }



        #endregion

        #region BkUpRestoreInterface methods
        /// <summary>
        /// The BkRInterface members below queue their work with BeginInvoke, so the calling thread
        /// does not wait and the UI updates run in call order. BeginInvoke needs the form's window
        /// handle to already exist.
        /// </summary>
        public void SetProgressVisible( bool visible, bool nonEnding, string tableLabelText )
        {
            SetVisibleDelegate del = SetProgressCtrsVisible;
            BeginInvoke( del, new object[] { visible, nonEnding, tableLabelText } );
        }
        public void SetProgressionValue( int value )
        {
            SetProgressValue del = SetValue;
            BeginInvoke( del, new object[] { value } );
        }

        public void SetFileProgressVisible( bool visible, bool nonEnding, string str )
        {
            SetProgresFilesVisibleDelegate del = SetFilesProgressVisible;
            BeginInvoke( del, new object[] { visible, nonEnding, str } );
        }
        public void SetFileProgressValue( int value )
        {
            SetProgressValue del = SetFilesProgressValue;
            BeginInvoke( del, new object[] { value } );
        }
        public void AddMessToDbListView( string mess )
        {
            AddMessageDelegate del = AddItemToDbList;
            BeginInvoke( del, new object[] { mess } );
        }
        public void AddMessToFilesListView( string mess )
        {
            AddMessageDelegate del = AddItemToFilesList;
            BeginInvoke( del, new object[] { mess } );
        }
        public void AddFinishMessage( string mess, Color c, FontStyle fs, Font f )
        {
            AddMessFontDelegate del = AddStatusMess;
            BeginInvoke( del, new object[] { mess, c, fs, f } );
        }
        public void OperationCompleted()
        {
            BeginInvoke( new EmptyArgsDelegate( OperationFinished ), null );
        }
        private delegate void ShowMsgBox(string msg, MessageBoxIcon icon);
        /// <summary>
        /// Unlike the other members, this one uses Invoke, so the caller blocks until the user
        /// closes the message box.
        /// </summary>
        public void ShowMessageBox(string mess, MessageBoxIcon iconType)
        {
            ShowMsgBox del = new ShowMsgBox(ShowThMessBox);
            Invoke(del, new object[] { mess, iconType });
        }

        /// <summary>
        /// Each of these option properties simply reports whether its checkbox is ticked; the
        /// controller reads them to decide what to include.
        /// </summary>
        public bool InclCallRecording
        {
            get
            {
                return callRecordingCheckBox.Checked;
            }
        }

        public bool InclVoiceMail
        {
            get
            {
                return voiceMailcheckBox.Checked;
            }
        }

        public bool InclVoicePropts
        {
            get
            {
                return voicePromptcheckBox.Checked;
            }
        }

        public bool InclCallHist
        {
            get
            {
                return callHistoryCheckBox.Checked;
            }
        }

        public bool InclFirmware
        {
            get
            {
                return firmwareCheckBox.Checked;
            }
        }

        /// <summary>
        /// Only LoadArgs can make this true; nothing in the window sets it.
        /// </summary>
        public bool ActiveSync
        {
            get
            {
                return _activeSync;
            }
        }

        /// <summary>
        /// Adds a plain message: no color override, no font override and a regular style.
        /// </summary>
        public void SetStatusMessage( string mess )
        {
            AddFinishMessage( mess, Color.Empty, FontStyle.Regular, null );
        }

        /// <summary>
        /// Always true for this window-based implementation.
        /// </summary>
        public bool HasInterface
        {
            get
            {
                return true;
            }
        }

        #endregion

        #region aux methods

        /// <summary>
        /// Only the first dropped item is used. Setting the box text fires that box's TextChanged
        /// handler, which enables the matching button.
        /// </summary>
        private void textBox_DragDrop( object sender, DragEventArgs e )
        {
            try
            {
                Array dr = (Array)e.Data.GetData( DataFormats.FileDrop );
                if ( dr != null )
                {
                    // Brings this window to the front, since the drag usually starts in another
                    // application.
                    Activate();
                    ( sender as TextBox ).Text = dr.GetValue( 0 ).ToString();
                }
            }
            catch ( Exception ex )
            {
                MessageBox.Show( "Error in DragDrop function: " + ex.Message );
            }
        }

        /// <summary>
        /// Only file drops are accepted, and they are shown as a copy.
        /// </summary>
        private void textBox_DragEnter( object sender, DragEventArgs e )
        {
            if ( e.Data.GetDataPresent( DataFormats.FileDrop ) )
                e.Effect = DragDropEffects.Copy;
            else
                e.Effect = DragDropEffects.None;
        }

        /// <summary>
        /// The button is enabled unless a job is running, then focused so it can be pressed next.
        /// The same pattern is used for the other two path boxes.
        /// </summary>
        private void backUpTextBox_TextChanged( object sender, EventArgs e )
        {
            backupDbButton.Enabled = !_controller.OperationInProgres();
            backupDbButton.Focus();
        }

        private void restoreTextBox_TextChanged( object sender, EventArgs e )
        {
            restoreDbButton.Enabled = !_controller.OperationInProgres();
            restoreDbButton.Focus();
        }

        private void genSuptextBox_TextChanged( object sender, EventArgs e )
        {
            genSupInfobutton.Enabled = !_controller.OperationInProgres();
            genSupInfobutton.Focus();
        }

        /// <summary>
        /// Escape closes the form only when no job is running, or when no controller exists because
        /// its construction failed.
        /// </summary>
        private void BackUpRestoreForm_KeyDown( object sender, KeyEventArgs e )
        {
            if ( e.KeyCode == Keys.Escape )
                if ( _controller == null || !_controller.OperationInProgres() )
                    Close();
        }

        private void exitButton_Click( object sender, EventArgs e )
        {
            Close();
        }

        /// <summary>
        /// Locking the option checkboxes keeps the include choices fixed while the controller may
        /// be reading them.
        /// </summary>
        private void EnableCheckBoxes( bool enable )
        {
            callRecordingCheckBox.Enabled = enable;
            voiceMailcheckBox.Enabled = enable;
            voicePromptcheckBox.Enabled = enable;
            callHistoryCheckBox.Enabled = enable;
            firmwareCheckBox.Enabled = enable;
        }

        /// <summary>
        /// args[0] is the verb, compared case-insensitively, and args[1] is the file path. Anything
        /// else shows the help text and closes the form.
        /// </summary>
        private void LoadArgs( string[] args )
        {
            if ( args.Length >= 2 )
            {
                if ( args[0].ToLower().Equals( "backup" ) )
                {
                    // A backup path is rejected if it contains an option keyword, which catches an
                    // option typed where the path belongs, or if its directory does not exist.
                    if ( args[1].ToLower().Contains( "prompts" ) || args[1].ToLower().Contains( "recordings" ) || args[1].ToLower().Contains( "mails" )
                            || !Directory.Exists( Path.GetDirectoryName( args[1] ) ) )
                    {
                        ShowHelpAndClose( "Please provide a valid file path!!! " );
                        Close();
                        return;
                    }

                    backUpTextBox.Text = args[1];

                    // Arguments equal to the verb or the path are skipped. The rest are matched
                    // case-insensitively by substring, and only the first match per argument
                    // counts. For example, "/voiceprompts" contains "prompts" and ticks the
                    // voice-prompt box, while "/voicemails" matches "mails".
                    foreach ( string s in args )
                    {
                        if ( s != args[0] && s != args[1] )
                        {
                            if ( s.ToLower().Contains( "prompts" ) )
                                voicePromptcheckBox.Checked = true;
                            else if ( s.ToLower().Contains( "recordings" ) )
                                callRecordingCheckBox.Checked = true;
                            else if ( s.ToLower().Contains( "mails" ) )
                                voiceMailcheckBox.Checked = true;
                            else if ( s.ToLower().Contains( "callhist" ) )
                                callHistoryCheckBox.Checked = true;
                            else if ( s.ToLower().Contains( "firmware" ) )
                                firmwareCheckBox.Checked = true;
                            else if ( s.ToLower().Contains( "activesync" ) )
                                _activeSync = true;
                            else if ( s.ToLower().Contains( "/exit" ) )
                                _exitOnClose = true;
                        }
                    }
                    // Calling the click handler directly starts the backup with the options just
                    // set, as if the button had been clicked.
                    backupDbButton_Click( backupDbButton, null );
                }
                else if ( args[0].ToLower().Equals( "restore" ) )
                {
                   
                    // Restore only checks that the archive's directory exists; the file itself is
                    // not checked here.
                    if ( !Directory.Exists( Path.GetDirectoryName( args[1] ) ) )
                    {
                        ShowHelpAndClose( "Please provide a valid file path!!! " );
                        Close();
                        return;
                    }

                    restoreTextBox.Text = args[1];

                    // The only option recognised for restore is one containing "activesync".
                    foreach ( string s in args )
                    {
                        if ( s != args[0] && s != args[1] )
                        {
                            if ( s.ToLower().Contains( "activesync" ) )
                                _activeSync = true;
                        }
                    }

                    restoreDbButton_Click( restoreDbButton, null );
                    // For restore, exit-on-finish is set only when the third argument is exactly
                    // "/exit", ignoring case.
                    _exitOnClose = args.Length > 2 && args[2].ToLower().Equals( "/exit" );
                }
                else
                {
                    ShowHelpAndClose( "Invalid arguments" );
                }

            }
            else
            {
                // A single argument containing "?" shows the help text on its own, with no error
                // prefix.
                if ( args.Length == 1 && args[0].Contains( "?" ) )
                    ShowHelpAndClose( string.Empty );
                else
                {
                    ShowHelpAndClose( "Invalid arguments" );
                    Close();
                }
            }

        }

        /// <summary>
        /// A non-empty message gets the help text appended after it; an empty one is replaced by
        /// the help text. The form is closed after the box is dismissed.
        /// </summary>
        private void ShowHelpAndClose( string mess )
        {
            string helpText = @"
BRIVOLIA Backup and Restore utility
Usage: 
alviTia.exe [backup|restore] [filename] [options]
examples:
Example: Complete hidden backup with exit
alviTia.exe hidden backup c:\backup.zip /callrecordings /voicemails /voiceprompts /callhist /firmware /exit
Example 2: backup with exit
alviTia.exe backup c:\backup.zip /callrecordings /voicemails /voiceprompts /callhist /firmware /exit
Restore example:
alviTia.exe restore c:\backup.zip

Options:
/callrecordings        backup extension call recordings
/voicemails              backup stored voicemails
/voiceprompts         backup voice prompts and music on hold
/callhist                    backup call history tables from database
/exit                           exit the application
/firmware                 backup stored firmwares

Switches can only be used when using the backup option only.  During
restore, what is backed up in the backup file is restored, therefore there
is no need to specify any options.";

            if ( mess != string.Empty )
                mess += " Please read the help and try again:\r\n                        " + helpText;
            else
                mess = helpText;

            MessageBox.Show( mess );

            Close();
        }

        /// <summary>
        /// Clears the previous run's output, then hides the close box and disables Exit so the
        /// window cannot be closed mid-operation.
        /// </summary>
        private void DisableControls()
        {
            statusTextBox.Clear();
            dbListView.Items.Clear();
            filesListView.Items.Clear();
            backupDbButton.Enabled = false;
            restoreDbButton.Enabled = false;
            genSupInfobutton.Enabled = false;
            ControlBox = false;
            exitButton.Enabled = false;
            EnableCheckBoxes( false );
        }

        /// <summary>
        /// BeginInvoke delays opening the link until after this event handler has returned.
        /// </summary>
        private void statusTextBox_LinkClicked( object sender, LinkClickedEventArgs e )
        {
            AddMessageDelegate del = OpenLink;
            BeginInvoke( del, new object[] { e.LinkText } );
        }

        /// <summary>
        /// Any failure to start the link target is logged and not shown to the user.
        /// </summary>
        private void OpenLink( String link )
        {
            try
            {
                System.Diagnostics.Process.Start( link );
            }
            catch ( Exception ex )
            {
                Log.Exception( ex );
            }
        }

        /// <summary>
        /// Runs on the UI thread as the target of ShowMessageBox.
        /// </summary>
        private void ShowThMessBox( string mess, MessageBoxIcon iconType )
        {
            MessageBox.Show(mess, "BRIVOLIA Backup&Restore", MessageBoxButtons.OK, iconType);
        }
        #endregion

    }
}
