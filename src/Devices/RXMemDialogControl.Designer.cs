namespace SolmeRix.Devices
{
    partial class RXMemDialogControl
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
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

        #region Component Designer generated code

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.bankCombobox = new System.Windows.Forms.ComboBox();
            this.bankBindingSource = new System.Windows.Forms.BindingSource(this.components);
            this.dataGridView1 = new System.Windows.Forms.DataGridView();
            this.label1 = new System.Windows.Forms.Label();
            this.downloadButton = new System.Windows.Forms.Button();
            this.uploadButton = new System.Windows.Forms.Button();
            this.loadButton = new System.Windows.Forms.Button();
            this.saveButton = new System.Windows.Forms.Button();
            this.saveAsButton = new System.Windows.Forms.Button();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.buttonPanel = new System.Windows.Forms.Panel();
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            this.memoryOpenFileDialog = new System.Windows.Forms.OpenFileDialog();
            this.memorySaveFileDialog = new System.Windows.Forms.SaveFileDialog();
            this.label2 = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.bankBindingSource)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).BeginInit();
            this.buttonPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // bankCombobox
            // 
            this.bankCombobox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.bankCombobox.FormattingEnabled = true;
            this.bankCombobox.Location = new System.Drawing.Point(37, 1);
            this.bankCombobox.Name = "bankCombobox";
            this.bankCombobox.Size = new System.Drawing.Size(63, 21);
            this.bankCombobox.TabIndex = 0;
            this.toolTip1.SetToolTip(this.bankCombobox, "Select Memory Bank");
            this.bankCombobox.SelectedIndexChanged += new System.EventHandler(this.bankCombobox_SelectedIndexChanged);
            // 
            // bankBindingSource
            // 
            this.bankBindingSource.CurrentItemChanged += new System.EventHandler(this.bankBindingSource_CurrentItemChanged);
            // 
            // dataGridView1
            // 
            this.dataGridView1.AllowUserToAddRows = false;
            this.dataGridView1.AllowUserToDeleteRows = false;
            this.dataGridView1.AutoGenerateColumns = false;
            this.dataGridView1.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.DisplayedCells;
            this.dataGridView1.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dataGridView1.DataSource = this.bankBindingSource;
            this.dataGridView1.Location = new System.Drawing.Point(120, 17);
            this.dataGridView1.Name = "dataGridView1";
            this.dataGridView1.RowHeadersVisible = false;
            this.dataGridView1.Size = new System.Drawing.Size(118, 179);
            this.dataGridView1.TabIndex = 1;
            this.dataGridView1.CellFormatting += new System.Windows.Forms.DataGridViewCellFormattingEventHandler(this.dataGridView1_CellFormatting);
            this.dataGridView1.CellValidating += new System.Windows.Forms.DataGridViewCellValidatingEventHandler(this.dataGridView1_CellValidating);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(3, 5);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(32, 13);
            this.label1.TabIndex = 2;
            this.label1.Text = "Bank";
            // 
            // downloadButton
            // 
            this.downloadButton.Enabled = false;
            this.downloadButton.Location = new System.Drawing.Point(10, 31);
            this.downloadButton.Name = "downloadButton";
            this.downloadButton.Size = new System.Drawing.Size(90, 23);
            this.downloadButton.TabIndex = 3;
            this.downloadButton.Text = "PC -> Rcvr*";
            this.toolTip1.SetToolTip(this.downloadButton, "Download Channels to Receiver");
            this.downloadButton.UseVisualStyleBackColor = true;
            this.downloadButton.Click += new System.EventHandler(this.downloadButton_Click);
            // 
            // uploadButton
            // 
            this.uploadButton.Location = new System.Drawing.Point(10, 61);
            this.uploadButton.Name = "uploadButton";
            this.uploadButton.Size = new System.Drawing.Size(90, 23);
            this.uploadButton.TabIndex = 4;
            this.uploadButton.Text = "Rcvr -> PC";
            this.toolTip1.SetToolTip(this.uploadButton, "Upload Channels from Receiver");
            this.uploadButton.UseVisualStyleBackColor = true;
            this.uploadButton.Click += new System.EventHandler(this.uploadButton_Click);
            // 
            // loadButton
            // 
            this.loadButton.Location = new System.Drawing.Point(10, 90);
            this.loadButton.Name = "loadButton";
            this.loadButton.Size = new System.Drawing.Size(90, 23);
            this.loadButton.TabIndex = 5;
            this.loadButton.Text = "Load from file";
            this.toolTip1.SetToolTip(this.loadButton, "Get Frequencies from a File");
            this.loadButton.UseVisualStyleBackColor = true;
            this.loadButton.Click += new System.EventHandler(this.loadButton_Click);
            // 
            // saveButton
            // 
            this.saveButton.Enabled = false;
            this.saveButton.Location = new System.Drawing.Point(10, 119);
            this.saveButton.Name = "saveButton";
            this.saveButton.Size = new System.Drawing.Size(90, 23);
            this.saveButton.TabIndex = 6;
            this.saveButton.Text = "Save";
            this.toolTip1.SetToolTip(this.saveButton, "Save the File");
            this.saveButton.UseVisualStyleBackColor = true;
            this.saveButton.Click += new System.EventHandler(this.saveButton_Click);
            // 
            // saveAsButton
            // 
            this.saveAsButton.Enabled = false;
            this.saveAsButton.Location = new System.Drawing.Point(10, 149);
            this.saveAsButton.Name = "saveAsButton";
            this.saveAsButton.Size = new System.Drawing.Size(90, 23);
            this.saveAsButton.TabIndex = 7;
            this.saveAsButton.Text = "Save As";
            this.toolTip1.SetToolTip(this.saveAsButton, "Save uploaded frequencies");
            this.saveAsButton.UseVisualStyleBackColor = true;
            this.saveAsButton.Click += new System.EventHandler(this.saveAsButton_Click);
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(120, 198);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(118, 10);
            this.progressBar1.TabIndex = 8;
            this.progressBar1.Visible = false;
            // 
            // buttonPanel
            // 
            this.buttonPanel.Controls.Add(this.downloadButton);
            this.buttonPanel.Controls.Add(this.bankCombobox);
            this.buttonPanel.Controls.Add(this.saveAsButton);
            this.buttonPanel.Controls.Add(this.label1);
            this.buttonPanel.Controls.Add(this.saveButton);
            this.buttonPanel.Controls.Add(this.uploadButton);
            this.buttonPanel.Controls.Add(this.loadButton);
            this.buttonPanel.Location = new System.Drawing.Point(3, 16);
            this.buttonPanel.Name = "buttonPanel";
            this.buttonPanel.Size = new System.Drawing.Size(112, 180);
            this.buttonPanel.TabIndex = 9;
            // 
            // memoryOpenFileDialog
            // 
            this.memoryOpenFileDialog.FileName = "RX Memory";
            this.memoryOpenFileDialog.Filter = "csv|*.csv";
            this.memoryOpenFileDialog.FileOk += new System.ComponentModel.CancelEventHandler(this.memoryOpenFileDialog_FileOk);
            // 
            // memorySaveFileDialog
            // 
            this.memorySaveFileDialog.Filter = "csv|*.csv";
            this.memorySaveFileDialog.FileOk += new System.ComponentModel.CancelEventHandler(this.memorySaveFileDialog_FileOk);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(8, 213);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(185, 13);
            this.label2.TabIndex = 10;
            this.label2.Text = "* All changes must be sent to receiver";
            // 
            // RXMemDialogControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.label2);
            this.Controls.Add(this.buttonPanel);
            this.Controls.Add(this.progressBar1);
            this.Controls.Add(this.dataGridView1);
            this.Name = "RXMemDialogControl";
            this.Size = new System.Drawing.Size(296, 233);
            this.Load += new System.EventHandler(this.RXMemDialogControl_Load);
            this.VisibleChanged += new System.EventHandler(this.RXMemDialogControl_VisibleChanged);
            ((System.ComponentModel.ISupportInitialize)(this.bankBindingSource)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).EndInit();
            this.buttonPanel.ResumeLayout(false);
            this.buttonPanel.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.ComboBox bankCombobox;
        private System.Windows.Forms.BindingSource bankBindingSource;
        private System.Windows.Forms.DataGridView dataGridView1;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button downloadButton;
        private System.Windows.Forms.Button uploadButton;
        private System.Windows.Forms.Button loadButton;
        private System.Windows.Forms.Button saveButton;
        private System.Windows.Forms.Button saveAsButton;
        private System.Windows.Forms.ProgressBar progressBar1;
        private System.Windows.Forms.Panel buttonPanel;
        private System.Windows.Forms.ToolTip toolTip1;
        private System.Windows.Forms.OpenFileDialog memoryOpenFileDialog;
        private System.Windows.Forms.SaveFileDialog memorySaveFileDialog;
        private System.Windows.Forms.Label label2;
    }
}
