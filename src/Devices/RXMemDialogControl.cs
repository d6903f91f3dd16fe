/*
 * Shows one receiver memory bank at a time in a grid and moves its channels between the receiver,
 * the grid and CSV files. Picking a bank binds the grid to that bank's list in
 * receiver.BankMemory. Validated edits mark rows REQUIRES_DOWNLOAD and enable the download button.
 * Upload and download each disable the button panel, show the progress bar and set rxMemStatus;
 * the receiver's events then advance the bar and call ReturnToIdle. Loading and saving go through
 * the two file dialogs, whose FileOk handlers call Receiver's static stream methods.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.IO;

namespace SolmeRix.Devices
{
    public partial class RXMemDialogControl : UserControl
    {
        /// <summary>
        /// Raised with null event args only when IsDirty changes value. The setter is private and
        /// this class only ever assigns true, so it fires at most once per instance.
        /// </summary>
        public event EventHandler DirtyChanged;

        

        /// <summary>
        /// Tracks the operation in progress. receiver_MemoryChannelUploaded checks for DOWNLOAD to
        /// decide whether a full progress count ends the operation.
        /// </summary>
        enum RXMemStatus
        {
            IDLE,
            DOWNLOAD,
            UPLOAD
        };

        private Receiver receiver;
        private RXMemStatus rxMemStatus;
        private bool isDirty;

        public Boolean IsDirty
        {
            private set
            {
                // Comparing first means repeated assignments of the same value raise DirtyChanged
                // only once.
                if (isDirty != value)
                {
                    isDirty = value;
                    if (DirtyChanged != null)
                    {
                        DirtyChanged(this, null);
                    }
                }
            }
            get
            {
                return isDirty;
            }
        }


        /// <summary>
        /// Leaves receiver null, so Load adds no banks and no receiver events are subscribed.
        /// </summary>
        public RXMemDialogControl()
        {
            InitializeComponent();
            dataGridView1.AutoGenerateColumns = true;
        }

        public RXMemDialogControl(Receiver receiver)
        {
            InitializeComponent();
            this.receiver = receiver;
            // Channel events advance the progress bar. The upload-completed event ends an upload.
            receiver.MemoryChannelUploaded += new EventHandler<Receiver.MemoryPositionEventArgs>(receiver_MemoryChannelUploaded);
            receiver.MemoryUploadCompleted += new EventHandler(receiver_MemoryUploadEnded);
            // Overrides the designer's false so that columns are built from ChannelData's public
            // properties. This includes Status, which is removed again when a bank is bound and
            // when visibility changes.
            dataGridView1.AutoGenerateColumns = true; 
            rxMemStatus = RXMemStatus.IDLE;


        }

        /// <summary>
        /// An upload leaves data in the grid, so Save and Save As become usable.
        /// </summary>
        void receiver_MemoryUploadEnded(object sender, EventArgs e)
        {
            ReturnToIdle();
            saveButton.Enabled = true;
            saveAsButton.Enabled = true;
        }

        /// <summary>
        /// returns the panel to the idle state after an upload or
        /// download.
        /// </summary>
        private void ReturnToIdle()
        {
            progressBar1.Visible = false;
            buttonPanel.Enabled = true;
            //search to see if any channels have been modified:
            Boolean hasDownloadableChanges = false;
            // A row counts as still needing a download if its Frequency parses to more than 10 and
            // its status is REQUIRES_DOWNLOAD, or if its Frequency does not parse at all. For
            // example, "145.5" marked REQUIRES_DOWNLOAD enables the button, "5" with the same
            // status does not, and "abc" enables it whatever its status. Rows whose bound item is
            // not ChannelData are skipped.
            foreach (DataGridViewRow item in dataGridView1.Rows)
            {
                Receiver.ChannelData cd = item.DataBoundItem as Receiver.ChannelData;
                if (cd != null)
                {
                    double freq;
                    if (double.TryParse(cd.Frequency, out freq))
                    {
                        if (freq > 10 && cd.Status == Receiver.ChannelData.ChannelStatus.REQUIRES_DOWNLOAD)
                        {
                            hasDownloadableChanges = true;
                            break;
                        }
                    }
                    else
                    {
                        hasDownloadableChanges = true;
                        break; 
                    }
                }
            }
            downloadButton.Enabled = hasDownloadableChanges;
            rxMemStatus = RXMemStatus.IDLE;
            FitGridViewToColumns();

        }

        private void receiver_MemoryChannelUploaded(object sender, Receiver.MemoryPositionEventArgs e)
        {
            try
            {
                // One step per channel event. Once the value would pass Maximum, the ProgressBar
                // setter throws, and the catch below absorbs it.
                progressBar1.Value++;
                // Only a download ends here, when the count reaches Maximum. For example, 3
                // memories needing download give Maximum 3, and the third event returns to idle.
                // An upload ends on MemoryUploadCompleted instead.
                if (progressBar1.Value == progressBar1.Maximum && rxMemStatus == RXMemStatus.DOWNLOAD)
                {

                    ReturnToIdle();
                    saveAsButton.Enabled = true;
                    saveButton.Enabled = true;
                }
            }
            catch (Exception)
            {
                // do nothing!!!
            }
        }

        private void RXMemDialogControl_Load(object sender, EventArgs e)
        {
            if (receiver != null)
            {
                // Items are the bank numbers 0 to Banks-1, so SelectedIndex equals the bank
                // number. Setting it to 0 raises SelectedIndexChanged, which binds bank 0.
                for (int i = 0; i < receiver.Banks; i++)
                {
                    bankCombobox.Items.Add(i);
                }
                bankCombobox.SelectedIndex = 0;
                downloadButton.Enabled = false;
                saveButton.Enabled = false;
            }
            
        }

        private void bankCombobox_SelectedIndexChanged(object sender, EventArgs e)
        {
            int selectedBank = bankCombobox.SelectedIndex;
            // Rebinding regenerates the columns, including Status, so Status has to be taken out
            // again on the next line.
            bankBindingSource.DataSource = receiver.BankMemory[selectedBank];
            dataGridView1.Columns.Remove("Status");
            FitGridViewToColumns();
        }

        private void dataGridView1_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {



            // Row colour comes from the bound item's status: VALID is blue and REQUIRES_DOWNLOAD
            // is magenta. Any other status keeps the default colour. Every cell is centred.
            Receiver.ChannelData.ChannelStatus status = (dataGridView1.Rows[e.RowIndex].DataBoundItem as Receiver.ChannelData).Status;
            switch (status)
            {
                case Receiver.ChannelData.ChannelStatus.VALID:
                    e.CellStyle.ForeColor = Color.Blue;
                    break;
                case Receiver.ChannelData.ChannelStatus.REQUIRES_DOWNLOAD:
                    e.CellStyle.ForeColor = Color.Magenta;
                    break;
            }
            e.CellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        }

        private void uploadButton_Click(object sender, EventArgs e)
        {
            // The bar is sized to receiver.Channels, one step per channel event. The panel stays
            // disabled until ReturnToIdle runs.
            progressBar1.Value = 0;
            progressBar1.Maximum = receiver.Channels;
            progressBar1.Visible = true;
            buttonPanel.Enabled = false;
            rxMemStatus = RXMemStatus.UPLOAD;
            IsDirty = true;


            receiver.RequestMemoryBankChannels(bankCombobox.SelectedIndex);
        }

        private void dataGridView1_CellValidating(object sender, DataGridViewCellValidatingEventArgs e)
        {
            // Column 0 is validated as a number; all other columns are compared as text.
            if (e.ColumnIndex == 0) //Frequency validation
            {
                double val = 0;
                // The old cell value is kept to tell whether the entry changes it; if it does not
                // parse, it stays 0.
                double.TryParse(dataGridView1[e.ColumnIndex, e.RowIndex].Value.ToString(), out val);
                // verify that the frequency is within the limits of the receiver:
                try
                {
                    double newVal = double.Parse(e.FormattedValue.ToString());
                    // Accepted values are 0, or 1.0 through receiver.MaximumFrequency. For
                    // example, with a maximum of 1300, entering 1500 prompts while 0 passes.
                    // Choosing Retry sets e.Cancel, which keeps the editor open for correction.
                    if ((newVal < 1.0 || newVal > receiver.MaximumFrequency) && newVal != 0)
                    {
                        if (TopMostMessageBox.Show("The frequency entered is not in the receiver range", "Invalid Frequency Entry", MessageBoxButtons.RetryCancel) == DialogResult.Retry)
                        {
                            e.Cancel = true;
                        }
                        else
                        {
                            // The entry is dropped, so the cell keeps its old value and is not
                            // marked for sending.
                            dataGridView1.CancelEdit();
                            e.Cancel = true;
                        }
                    }
                    if (!e.Cancel)
                    {
                        // The comparison is numeric, so changing "145.50" to "145.5" does not mark
                        // the row. Only a real change flags it for sending.
                        if (val != newVal)
                        {
                            (dataGridView1.Rows[e.RowIndex].DataBoundItem as Receiver.ChannelData).Status = Receiver.ChannelData.ChannelStatus.REQUIRES_DOWNLOAD;
                            downloadButton.Enabled = true;
                        }
                    }

                }
                catch (Exception) // if error, ask for correction
                {
                    // Reached when parsing fails, for example on an empty entry. Retry keeps the
                    // editor open; Cancel drops the entry.
                    if (TopMostMessageBox.Show("The frequency entered is in the wrong format.", "Invalid Freqeuncy Entry", MessageBoxButtons.RetryCancel) == DialogResult.Retry)
                    {
                        e.Cancel = true;
                    }
                    else
                    {
                        dataGridView1.CancelEdit();
                        e.Cancel = true;
                    }
                }
            
            }
            else
            {
                // A null old value is treated as empty, so leaving an empty cell empty does not
                // mark the row.
                string oldVal = string.Empty;
                if (dataGridView1[e.ColumnIndex, e.RowIndex].Value != null)
                {
                    oldVal = dataGridView1[e.ColumnIndex, e.RowIndex].Value.ToString();
                }
                String newVal = e.FormattedValue.ToString();
                if (!e.Cancel)
                {

                    if (oldVal != newVal)
                    {
                        (dataGridView1.Rows[e.RowIndex].DataBoundItem as Receiver.ChannelData).Status = Receiver.ChannelData.ChannelStatus.REQUIRES_DOWNLOAD;
                        downloadButton.Enabled = true;
                    }
                }
            }
            // Editing can change the auto-sized column widths, so the grid and bar are refitted
            // after every validation.
            FitGridViewToColumns();
        }

        /// <summary>
        /// Sets the grid width to the sum of its column widths plus 20 pixels and matches the
        /// progress bar to it. For example, columns of 60 and 80 give 160.
        /// </summary>
        private void FitGridViewToColumns()
        {
            Int32 totalWidth = 0;
            foreach (DataGridViewColumn dc in dataGridView1.Columns)
            {
                totalWidth += dc.Width;
            }
            dataGridView1.Width = totalWidth + 20;
            progressBar1.Width = dataGridView1.Width;
        }

        private void RXMemDialogControl_VisibleChanged(object sender, EventArgs e)
        {
            // The column-count guard keeps Status from being removed when the grid has two or
            // fewer columns.
            if (dataGridView1.Columns.Count > 2)
            {
                dataGridView1.Columns.Remove("Status");
            }
            FitGridViewToColumns();
        }

        private void downloadButton_Click(object sender, EventArgs e)
        {
            progressBar1.Value = 0;
            // Maximum is the number of this bank's memories needing download, so
            // receiver_MemoryChannelUploaded can tell when the last one has been sent.
            progressBar1.Maximum = receiver.GetNumberOfMemoriesRequiringDownload(bankCombobox.SelectedIndex);
            progressBar1.Visible = true;
            buttonPanel.Enabled = false;
            receiver.DownloadMemoryBank(bankCombobox.SelectedIndex);
            rxMemStatus = RXMemStatus.DOWNLOAD;
            IsDirty = true;
            
        }

        private void bankBindingSource_CurrentItemChanged(object sender, EventArgs e)
        {

        }

        private void loadButton_Click(object sender, EventArgs e)
        {
            // On first use only, builds a "Receiver Memory" folder under Documents, CompanyName
            // and ProductName, and creates it if missing. If that fails, the error is shown and
            // the dialog still opens.
            if (memoryOpenFileDialog.InitialDirectory == string.Empty)
                try
                {
                    string personalFolder = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                    memoryOpenFileDialog.InitialDirectory = personalFolder + "\\" + Application.CompanyName + "\\" + Application.ProductName + "\\Receiver Memory";
                    System.IO.Directory.CreateDirectory(memoryOpenFileDialog.InitialDirectory);
                }
                catch (Exception exc)
                {
                    TopMostMessageBox.Show("Could not find " + memoryOpenFileDialog.InitialDirectory + "\r" + exc.Message, "File Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            memoryOpenFileDialog.ShowDialog();
        }

        private void memoryOpenFileDialog_FileOk(object sender, CancelEventArgs e)
        {
            // Set before reading, so the control counts as dirty even if the file fails to load.
            IsDirty = true;
            try
            {
                using (StreamReader sr = new StreamReader(memoryOpenFileDialog.FileName))
                {
                    // Loaded memories are marked REQUIRES_DOWNLOAD, so they show in magenta and
                    // can be downloaded.
                    Receiver.ReadReceiverMemoriesFromStream(sr, Receiver.ChannelData.ChannelStatus.REQUIRES_DOWNLOAD, receiver);
                }
                // Pointing the save dialog at the loaded file lets a later Save write straight
                // back to it.
                memorySaveFileDialog.InitialDirectory = Path.GetDirectoryName(memoryOpenFileDialog.FileName);
                memorySaveFileDialog.FileName = Path.GetFileName(memoryOpenFileDialog.FileName);
                saveButton.Enabled = true;
                saveAsButton.Enabled = true;
                downloadButton.Enabled = true;
            }
            catch (IOException ioe)
            {
                TopMostMessageBox.Show(ioe.Message, "File Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (FormatException fe)
            {
                TopMostMessageBox.Show("Error in reading file. " + fe.Message, "Format Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception exc)
            {
                TopMostMessageBox.Show("Error in reading file. " + exc.Message, "File Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            // Repaints the grid so the rows show their new status colours.
            dataGridView1.Invalidate();
        }

        /// <summary>
        /// Copies an existing target to a .tmp file beside it and deletes the original, then writes
        /// the new file. On success the .tmp is deleted. On failure the partial file is deleted and
        /// the .tmp is renamed back with a .csv extension; for example, "bank.csv" is backed up as
        /// "bank.tmp" and restored as "bank.csv".
        /// </summary>
        private void SaveRXMemoryFile()
        {
            String backupFileName = null;
            if (System.IO.File.Exists(memorySaveFileDialog.FileName))
            {
                backupFileName = System.IO.Path.ChangeExtension(memorySaveFileDialog.FileName, "tmp");
                System.IO.File.Copy(memorySaveFileDialog.FileName, backupFileName);
                System.IO.File.Delete(memorySaveFileDialog.FileName);
            }



            try
            {
                using (StreamWriter sw = new StreamWriter(memorySaveFileDialog.FileName))
                {
                    Receiver.WriteReceiverMemoriesToStream(sw, receiver);
                }
                if (backupFileName != null)
                {
                    System.IO.File.Delete(backupFileName);
                }
                // Save stays disabled until an upload, download or file load turns it back on.
                saveButton.Enabled = false;
            }
            catch (Exception)
            {
                TopMostMessageBox.Show("Error in saving the file", "File Error");
                // destroy the corrupt file
                if (System.IO.File.Exists(memorySaveFileDialog.FileName))
                {
                    System.IO.File.Delete(memorySaveFileDialog.FileName);
                }
                // restore from the last backup, if possible:
                if (backupFileName != null)
                {
                    System.IO.File.Move(backupFileName, System.IO.Path.ChangeExtension(backupFileName, "csv"));
                }
            }
            
        }

        private void saveButton_Click(object sender, EventArgs e)
        {
            // Saves directly only when FileName names an existing file, such as one just loaded or
            // saved. Otherwise it asks through the dialog, whose FileOk handler does the save.
            if (!string.IsNullOrEmpty(memorySaveFileDialog.FileName) && System.IO.File.Exists(memorySaveFileDialog.FileName))
            {
                SaveRXMemoryFile(); 
            }
            else
            {
                memorySaveFileDialog.ShowDialog();
            }
            
        }

        private void memorySaveFileDialog_FileOk(object sender, CancelEventArgs e)
        {
            // FileOk runs with the chosen FileName already set, so SaveRXMemoryFile writes to the
            // selected path.
            SaveRXMemoryFile(); 
        }

        private void saveAsButton_Click(object sender, EventArgs e)
        {
            memorySaveFileDialog.ShowDialog();
        }

      
    }
}
