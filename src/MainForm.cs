/*
 * Builds the main window in the constructor and, in OnLoad, subscribes to the site collection's
 * static events, starts the radio modem and servers, loads the sites, binds the primary site,
 * starts data collection and the loggers, then runs the status timer; OnFormClosing stops all of
 * these again and saves the sites. The receiver field and the updatingReceiverControls flag are
 * shared by the binding code, the control handlers and the status timer; the flag keeps values
 * read from the receiver from being sent back to it. Events raised off the UI thread reach the
 * controls through RunOnUI.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Doppler.DopControls;
using SolmeRix.Collectors;
using SolmeRix.Communications;
using SolmeRix.Data;
using SolmeRix.Devices;
using SolmeRix.DisplayItems;
using SolmeRix.Logging;
using SolmeRix.Properties;

namespace SolmeRix
{
    /// <summary>
    /// The workstation's main window: loads the sites from a site-settings file, shows their
    /// markers, the primary site's receiver controls and the text-message panels, starts data
    /// collection, the loggers and the servers, and saves the sites at exit.
    /// </summary>
    public class MainForm : Form
    {
        #region Private Variables

        /// <summary>
        /// Read in OnLoad only when the file exists, and written in OnFormClosing only when the
        /// site collection is dirty.
        /// </summary>
        private readonly string siteFile;
        private readonly FlowLayoutPanel mapPanel = new FlowLayoutPanel();
        private readonly Panel compassPanel = new Panel();
        private readonly TabControl textTabs = new TabControl();
        private readonly ToolStrip receiverToolStrip = new ToolStrip();
        private readonly ToolStrip radioModemToolStrip = new ToolStrip();
        /// <summary>
        /// Shows MHz from 0 to 3000; with four decimal places the smallest step shown is 0.0001
        /// MHz, that is 100 Hz.
        /// </summary>
        private readonly ToolStripNumericUpDown frequencyControl = new ToolStripNumericUpDown();
        private readonly ToolStripSliderWithDisplay volumeControl = new ToolStripSliderWithDisplay();
        private readonly ToolStripSlider squelchControl = new ToolStripSlider();
        private readonly ToolStripStatusLabel statusLabel = new ToolStripStatusLabel();
        private readonly Timer statusTimer = new Timer();
        /// <summary>
        /// Each logger is enabled and started with the current time in OnLoad and stopped in
        /// OnFormClosing.
        /// </summary>
        private readonly DataLogger[] loggers = { BearingLogger.Logger, TargetLogger.Logger, TextMessageLogger.Logger };
        /// <summary>
        /// The primary site's receiver, or null without one; its FrequencyChanged is subscribed
        /// only while it is bound here.
        /// </summary>
        private Receiver receiver;
        /// <summary>
        /// True while code copies receiver values into the controls, so the ValueChanged handlers
        /// do not write the same values back to the receiver.
        /// </summary>
        private bool updatingReceiverControls;
        /// <summary>
        /// Stays empty unless starting a server threw; when set, it is appended to the status line.
        /// </summary>
        private string serverStatus = string.Empty;
        private ComConnectionIPTCPServerRemote remoteControlServer;
        private ComConnectionIPTCPServerRemoteSite remoteSiteServer;
        private ComConnectionRadioModemST radioModemConnection;
        private RadioModemMaster radioModemMaster;
        private RadioModemSlave radioModemSlave;

        #endregion

        /// <summary>
        /// The site-settings file used when none is named: in the user's documents folder, under
        /// the company and product names, as the receiver memory folder is.
        /// </summary>
        public static string DefaultSiteFile
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                    Application.CompanyName, Application.ProductName, "Sites.xml");
            }
        }

        public MainForm(string siteFile)
        {
            this.siteFile = siteFile;
            Text = Application.ProductName + " - " + Path.GetFileName(siteFile);
            Size = new Size(1000, 700);
            // Only builds and lays out the controls; every event subscription to the site
            // collection waits until OnLoad.
            InitializeControls();
        }

        #region Layout

        private void InitializeControls()
        {
            frequencyControl.Minimum = 0;
            frequencyControl.Maximum = 3000;
            ((NumericUpDown)frequencyControl.Control).DecimalPlaces = 4;
            frequencyControl.Control.MinimumSize = new Size(90, 20);
            frequencyControl.ValueChanged += frequencyControl_ValueChanged;
            volumeControl.Minimum = 0;
            // The same 0 to 255 range that statusTimer_Tick checks before it copies the receiver's
            // volume and squelch into the sliders.
            volumeControl.Maximum = 255;
            volumeControl.ValueChanged += volumeControl_ValueChanged;
            squelchControl.Minimum = 0;
            squelchControl.Maximum = 255;
            squelchControl.ValueChanged += squelchControl_ValueChanged;
            ToolStripButton memoryButton = new ToolStripButton("Memories");
            memoryButton.Click += memoryButton_Click;
            receiverToolStrip.Items.AddRange(new ToolStripItem[]
            {
                new ToolStripLabel("Frequency (MHz)"), frequencyControl,
                new ToolStripLabel("Volume"), volumeControl,
                new ToolStripLabel("Squelch"), squelchControl,
                memoryButton
            });
            // Stays disabled until BindPrimarySource finds a receiver.
            receiverToolStrip.Enabled = false;

            radioModemToolStrip.Items.Add(new ToolStripLabel("Radio modem"));
            // Hidden here; OnLoad hands the strip to SourceBucket, and StartRadioModem adds its
            // indicator when a radio-modem port is set.
            radioModemToolStrip.Visible = false;

            mapPanel.Dock = DockStyle.Fill;
            mapPanel.BackColor = Color.White;
            compassPanel.Dock = DockStyle.Bottom;
            compassPanel.Height = 160;

            TabPage remotePage = new TabPage("Remote sites");
            TextMessageRemoteSiteControl.Instance.Dock = DockStyle.Fill;
            remotePage.Controls.Add(TextMessageRemoteSiteControl.Instance);
            textTabs.TabPages.Add(remotePage);
            textTabs.Dock = DockStyle.Fill;

            SplitContainer split = new SplitContainer { Dock = DockStyle.Fill, SplitterDistance = 600 };
            split.Panel1.Controls.Add(mapPanel);
            // Added after the Fill panel, so it docks first at the bottom and the map panel fills
            // the rest.
            split.Panel1.Controls.Add(compassPanel);
            split.Panel2.Controls.Add(textTabs);

            StatusStrip statusStrip = new StatusStrip();
            statusStrip.Items.Add(statusLabel);

            // WinForms docks the last-added control first, so the status strip takes the bottom,
            // the receiver strip the top above the radio-modem strip, and the split container
            // fills what is left.
            Controls.Add(split);
            Controls.Add(radioModemToolStrip);
            Controls.Add(receiverToolStrip);
            Controls.Add(statusStrip);

            // A WinForms timer, so statusTimer_Tick runs on the UI thread and can touch the
            // controls directly.
            statusTimer.Interval = 500;
            statusTimer.Tick += statusTimer_Tick;
        }

        #endregion

        #region Start and Exit

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Set before StartRadioModem, which adds its indicator to the same strip.
            SourceBucket.RadioModemToolStrip = radioModemToolStrip;
            StartRadioModem();
            // Subscribed before the sites load, so the markers and the primary-site change that
            // loading raises are already handled.
            SourceDisplayManager.SourceDisplayAdded += SourceDisplayManager_SourceDisplayAdded;
            SourceDisplayManager.SourceDisplayRemoved += SourceDisplayManager_SourceDisplayRemoved;
            SourceBucket.RealTimeSourceBucket.PrimarySourceChanged += RealTimeSourceBucket_PrimarySourceChanged;
            // Run before RetrieveLocalSources because the server constructors subscribe to the
            // site collection's events.
            StartServers();
            if (File.Exists(siteFile))
            {
                // Without the file no sites are loaded; the file is first written at closing, and
                // only if the collection is dirty.
                SourceBucket.RetrieveLocalSources(siteFile);
            }
            SourceBucket.SetActiveSourceBucket(SourceBucket.SourceBucketType.RealTime);
            // Binds whatever primary exists now, even if no PrimarySourceChanged came while
            // loading; a second bind of the same site just unsubscribes and resubscribes.
            BindPrimarySource(SourceBucket.PrimarySource);

            foreach (GeoSourceWithConnection source in SourceBucket.SourcesWithConnections())
            {
                source.StartDataCollection();
            }

            foreach (DataLogger logger in loggers)
            {
                // StartLogging returns at once for a disabled logger, so it must be enabled first;
                // each call opens a new file named after the start time.
                logger.Enabled = true;
                logger.StartLogging(DateTime.Now);
            }

            statusTimer.Start();
        }

        /// <summary>
        /// Starts the remote IP control and remote-site servers on their configured ports (0 leaves
        /// a server off), before the sites load: their constructors run the socket library's licence
        /// check and subscribe to the site collection's events. Frequencies their clients ask for
        /// tune the sites.
        /// </summary>
        private void StartServers()
        {
            // An exception from either server ends the block, so the remote-site server is not
            // started when the control server fails, while a control server that already started
            // keeps running.
            try
            {
                if (Settings.Default.RemoteControlPort != 0)
                {
                    remoteControlServer = new ComConnectionIPTCPServerRemote();
                    remoteControlServer.FrequencyChanged += remoteControlServer_FrequencyChanged;
                    remoteControlServer.CollectStatusChanged += remoteControlServer_CollectStatusChanged;
                    remoteControlServer.StartServer(Settings.Default.RemoteControlPort);
                }
                if (Settings.Default.RemoteSitePort != 0)
                {
                    remoteSiteServer = new ComConnectionIPTCPServerRemoteSite();
                    remoteSiteServer.FrequencyChanged += remoteSiteServer_FrequencyChanged;
                    remoteSiteServer.StartServer(Settings.Default.RemoteSitePort);
                }
            }
            catch (Exception ex)
            {
                serverStatus = "Servers not started: " + ex.Message;
            }
        }

        /// <summary>
        /// With a radio-modem port set, joins the radio-modem network on it: as its master
        /// (station 0), whose text messages get their own panel, or as the slave with that station
        /// number.
        /// </summary>
        private void StartRadioModem()
        {
            // With no port there is no radio modem and its strip stays hidden.
            if (string.IsNullOrEmpty(Settings.Default.RadioModemPort))
                return;
            int station = Settings.Default.RadioModemStation;
            // A single indicator, labelled "Master" for station 0 and for example "Station 3" for
            // station 3, is shared with the master or slave below.
            ToolStripMLActivityIndicator[] indicators = { new ToolStripMLActivityIndicator(station == 0 ? "Master" : "Station " + station) };
            radioModemToolStrip.Items.AddRange(indicators);
            radioModemConnection = new ComConnectionRadioModemST(Settings.Default.RadioModemPort);
            TextMessageLog.IsMaster = station == 0;
            TextMessageLog.MyTextMessageName = station == 0 ? "Master" : "Remote " + station;
            if (station == 0)
            {
                radioModemMaster = new RadioModemMasterST(radioModemConnection, Settings.Default.SamplingInterval, indicators);
                TabPage radioModemPage = new TabPage("Radio modem");
                radioModemPage.Controls.Add(new TextMessageControlMaster { Dock = DockStyle.Fill, RadioModem = radioModemMaster });
                textTabs.TabPages.Add(radioModemPage);
            }
            else
            {
                radioModemSlave = new RadioModemSlaveST(radioModemConnection, indicators);
            }
            // Connected only after the master or slave has been built on the connection.
            radioModemConnection.Connect();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Stopped first so that no status tick reads the sites or receiver during teardown.
            statusTimer.Stop();
            if (radioModemConnection != null)
                radioModemConnection.Disconnect(true);
            if (remoteControlServer != null)
                remoteControlServer.StopServer();
            if (remoteSiteServer != null)
                remoteSiteServer.StopServer();
            foreach (GeoSourceWithConnection source in SourceBucket.SourcesWithConnections())
            {
                source.StopDataCollection();
            }
            foreach (DataLogger logger in loggers)
            {
                // StopLogging drains each queue once more and deletes a file that got no data.
                logger.StopLogging();
            }
            if (SourceBucket.RealTimeSourceBucket.IsDirty)
            {
                // The default site file's folders may not exist yet on the first save.
                Directory.CreateDirectory(Path.GetDirectoryName(siteFile));
                SourceBucket.SaveLocalSources(siteFile);
            }
            Settings.Default.Save();
            // The handlers are static events, so they are removed before the form closes.
            SourceDisplayManager.SourceDisplayAdded -= SourceDisplayManager_SourceDisplayAdded;
            SourceDisplayManager.SourceDisplayRemoved -= SourceDisplayManager_SourceDisplayRemoved;
            SourceBucket.RealTimeSourceBucket.PrimarySourceChanged -= RealTimeSourceBucket_PrimarySourceChanged;
            base.OnFormClosing(e);
        }

        #endregion

        #region Site Markers

        private void SourceDisplayManager_SourceDisplayAdded(object sender, SourceDisplayArgs e)
        {
            // The event can arrive on any thread, so the panel is changed through RunOnUI.
            RunOnUI(() => mapPanel.Controls.Add(e.SourceDisplay));
        }

        private void SourceDisplayManager_SourceDisplayRemoved(object sender, SourceDisplayArgs e)
        {
            RunOnUI(() => mapPanel.Controls.Remove(e.SourceDisplay));
        }

        private void RunOnUI(Action a)
        {
            // BeginInvoke queues the action without waiting; before the window handle exists
            // InvokeRequired is false and the action runs at once on the calling thread.
            if (InvokeRequired)
                BeginInvoke(a);
            else
                a();
        }

        #endregion

        #region Primary Site and Receiver

        private void RealTimeSourceBucket_PrimarySourceChanged(object sender, EventArgs e)
        {
            // The sender is the new primary site, or null when there is none.
            RunOnUI(() => BindPrimarySource((GeoSourceWithDFandRX)sender));
        }

        /// <summary>
        /// Points the receiver controls and the compass rose at the primary site, the one
        /// PrimarySourceChanged names (null for none): the bucket raises it before its list
        /// shows the change.
        /// </summary>
        private void BindPrimarySource(GeoSourceWithDFandRX primary)
        {
            // Unsubscribing the old receiver first keeps a previous primary's frequency changes
            // from reaching the control.
            if (receiver != null)
                receiver.FrequencyChanged -= receiver_FrequencyChanged;
            receiver = primary == null ? null : primary.Receiver;
            receiverToolStrip.Enabled = receiver != null;
            if (receiver != null)
            {
                receiver.FrequencyChanged += receiver_FrequencyChanged;
                ShowReceiverFrequency();
            }
            // Removing the old compass rose only detaches it; it stays with its site.
            compassPanel.Controls.Clear();
            if (primary != null && primary.CompassRose != null)
            {
                primary.CompassRose.Dock = DockStyle.Fill;
                compassPanel.Controls.Add(primary.CompassRose);
            }
            // An empty panel is hidden so the map gets its height.
            compassPanel.Visible = compassPanel.Controls.Count > 0;
        }

        private void receiver_FrequencyChanged(object sender, EventArgs e)
        {
            RunOnUI(ShowReceiverFrequency);
        }

        private void ShowReceiverFrequency()
        {
            decimal frequency = (decimal)receiver.Frequency;
            // A frequency outside 0 to 3000 MHz is not shown, and an equal one is skipped so no
            // needless ValueChanged is raised.
            if (frequency >= frequencyControl.Minimum && frequency <= frequencyControl.Maximum && frequency != frequencyControl.Value)
            {
                updatingReceiverControls = true;
                frequencyControl.Value = frequency;
                updatingReceiverControls = false;
            }
        }

        private void frequencyControl_ValueChanged(object sender, decimal value)
        {
            // Tunes through the primary site rather than the receiver directly; values the code
            // itself copied in are ignored.
            if (!updatingReceiverControls && receiver != null && SourceBucket.PrimarySource != null)
                SourceBucket.PrimarySource.Frequency = (double)value;
        }

        /// <summary>
        /// A frequency asked of a server (the remote-site server's in MHz as the sender) becomes
        /// the workstation frequency, which tunes the primary and the other enabled local sites;
        /// the remote-control server answers once they are all on it.
        /// </summary>
        private void remoteSiteServer_FrequencyChanged(object sender, EventArgs e)
        {
            // The sender is a boxed double in MHz, as given by the remote-site server.
            RunOnUI(() => SourceBucket.Frequency = (double)sender);
        }

        private void remoteControlServer_FrequencyChanged(object sender, RemoteIPControlEventArgs e)
        {
            RunOnUI(() => SourceBucket.Frequency = e.ClientData.Frequency);
        }

        /// <summary>
        /// A client that starts collecting tunes the sites to its frequency; one that stops
        /// collecting or closes changes none.
        /// </summary>
        private void remoteControlServer_CollectStatusChanged(object sender, RemoteIPControlEventArgs e)
        {
            // A stop or close event leaves the frequency unchanged.
            if (e.ClientData.Collect)
                remoteControlServer_FrequencyChanged(sender, e);
        }

        private void volumeControl_ValueChanged(object sender, decimal value)
        {
            // The slider's decimal is cut to an int; the 0 to 255 range fits the receiver's
            // volume.
            if (!updatingReceiverControls && receiver != null)
                receiver.Volume = (int)value;
        }

        private void squelchControl_ValueChanged(object sender, decimal value)
        {
            if (!updatingReceiverControls && receiver != null)
                receiver.Squelch = (int)value;
        }

        private void memoryButton_Click(object sender, EventArgs e)
        {
            if (receiver == null)
                return;
            // Disposing the dialog would also dispose its child controls, so the memory control is
            // removed before the using block ends and can be shown again.
            using (Form dialog = new Form { Text = "Receiver memories", Size = new Size(700, 500) })
            {
                RXMemDialogControl memories = receiver.MemoryDialog;
                memories.Dock = DockStyle.Fill;
                dialog.Controls.Add(memories);
                dialog.ShowDialog(this);
                dialog.Controls.Remove(memories);
            }
        }

        #endregion

        #region Status

        /// <summary>
        /// Shows the primary site's bearing count and latest bearing, and follows the receiver's
        /// reported volume and squelch.
        /// </summary>
        private void statusTimer_Tick(object sender, EventArgs e)
        {
            GeoSourceWithDFandRX primary = SourceBucket.PrimarySource;
            string status = "No primary site";
            if (primary != null)
            {
                // For example "Site A: 12 bearings" with no bearing yet, or "Site A: 12 bearings,
                // latest 123.4° (S 5)" with one.
                status = primary.Name + ": " + primary.BearingList.Count + " bearings";
                Bearing latest = primary.BearingList.LatestBearing;
                if (latest != null)
                    status += ", latest " + latest.Value.ToString("F1") + "\u00b0 (S " + latest.SMeter + ")";
            }
            // A failed server start adds its message, as in "No primary site | Servers not
            // started: ...".
            statusLabel.Text = string.IsNullOrEmpty(serverStatus) ? status : status + " | " + serverStatus;

            if (receiver != null)
            {
                // Set around both copies so the slider handlers do not send the receiver's own
                // values back to it.
                updatingReceiverControls = true;
                // Values outside 0 to 255 are left off the sliders, and equal ones are not set
                // again.
                if (receiver.Volume >= 0 && receiver.Volume <= 255 && volumeControl.Value != receiver.Volume)
                    volumeControl.Value = receiver.Volume;
                if (receiver.Squelch >= 0 && receiver.Squelch <= 255 && squelchControl.Value != receiver.Squelch)
                    squelchControl.Value = receiver.Squelch;
                updatingReceiverControls = false;
            }
        }

        #endregion
    }
}
