/*
 * The controls are filled from the site's GeoSourceData when the dialog is built, and choosing
 * another connection type reloads the stored address for that type. On OK every link and device
 * field is compared with the stored value. If any one differs, all of them are written back, the
 * encoder and decoder follow the DF type when it changed, and the data is marked dirty. A name
 * change is written and marked dirty on its own, while colour, line width and size are copied on
 * every OK without marking anything. Cancel writes nothing.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using SolmeRix.Collectors;
using SolmeRix.Communications;
using SolmeRix.Devices;

namespace SolmeRix.SiteDialogs
{
    /// <summary>
    /// Edits one site: its name, colour, line width and marker size (SourceDisplayControl), its
    /// link (connection type, address or port name, port number) and its devices (DF type and
    /// address, receiver type and address, user name and password). OK writes everything back to
    /// the SourceData; RequiresNewSource then tells whether a link or device setting changed, so
    /// the site has to be rebuilt.
    /// </summary>
    public class SourceDialog : Form
    {
        /// <summary>
        /// Edited in place; the dialog keeps no copy, so OK changes the caller's object directly.
        /// </summary>
        private readonly SourceData sourceData;
        /// <summary>
        /// Set only in okButton_Click, so it stays false after Cancel.
        /// </summary>
        private bool requiresNewSource;

        private SourceDisplayControl displayControl;
        private ComboBox connectionTypeBox;
        private TextBox addressBox;
        private NumericUpDown portNumberBox;
        private ComboBox dfTypeBox;
        private NumericUpDown dfAddressBox;
        private ComboBox rxTypeBox;
        private NumericUpDown rxAddressBox;
        private TextBox userNameBox;
        private TextBox passwordBox;
        private Button okButton;
        private Button cancelButton;

        /// <summary>
        /// InitializeComponent must run first, because LoadSettings fills the controls it creates.
        /// </summary>
        public SourceDialog(SourceData sourceData)
        {
            this.sourceData = sourceData;
            InitializeComponent();
            LoadSettings();
        }

        /// <summary>
        /// True after OK when a link or device setting changed; false when only the name, colour,
        /// line width or size changed.
        /// </summary>
        public bool RequiresNewSource
        {
            get { return requiresNewSource; }
        }

        private void LoadSettings()
        {
            GeoSourceData gsd = sourceData.GeoSourceData;
            // Selecting the type raises connectionTypeBox_SelectedIndexChanged, which fills the
            // address the same way the next line does.
            connectionTypeBox.SelectedItem = gsd.ComParms.Type;
            addressBox.Text = GetAddress(gsd.ComParms, gsd.ComParms.Type);
            // A NumericUpDown throws if Value is outside Minimum..Maximum, so the stored number is
            // clamped. For example, a stored port of 70000 shows as 65535, OK then sees a
            // difference and writes 65535 back.
            portNumberBox.Value = Math.Max(portNumberBox.Minimum, Math.Min(portNumberBox.Maximum, gsd.ComParms.PortNumber));
            dfTypeBox.SelectedItem = gsd.DFType;
            // Same clamp for the 0–255 DF address range.
            dfAddressBox.Value = Math.Max(dfAddressBox.Minimum, Math.Min(dfAddressBox.Maximum, gsd.DFAddress));
            rxTypeBox.SelectedItem = gsd.RXType;
            rxAddressBox.Value = Math.Max(rxAddressBox.Minimum, Math.Min(rxAddressBox.Maximum, gsd.RXAddress));
            // A null user name shows as empty text. OK compares against the same empty default, so
            // a null stays unchanged unless something is typed.
            userNameBox.Text = gsd.Username ?? string.Empty;
            passwordBox.Text = gsd.Password ?? string.Empty;
        }

        /// <summary>
        /// A serial link is addressed by its COM port name, the others by PortName (IP address or,
        /// for a file, its path).
        /// </summary>
        private static string GetAddress(ComConnectionParameters parms, ComConnection.ConnectionType type)
        {
            string address;
            if (type == ComConnection.ConnectionType.SERIAL)
            {
                // Missing serial parameters give an empty address instead of a null reference.
                address = parms.serialPortParameters == null ? null : parms.serialPortParameters.ComPortName;
            }
            else
            {
                address = parms.PortName;
            }
            return address ?? string.Empty;
        }

        /// <summary>
        /// Replaces whatever was typed with the stored address for the new type. Switching from
        /// SERIAL to another type shows PortName, not the COM port name.
        /// </summary>
        private void connectionTypeBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            addressBox.Text = GetAddress(sourceData.GeoSourceData.ComParms, (ComConnection.ConnectionType)connectionTypeBox.SelectedItem);
        }

        /// <summary>
        /// Writes the dialog back to the SourceData and notes whether the link or devices changed.
        /// </summary>
        private void okButton_Click(object sender, EventArgs e)
        {
            GeoSourceData gsd = sourceData.GeoSourceData;
            ComConnectionParameters parms = gsd.ComParms;
            ComConnection.ConnectionType type = (ComConnection.ConnectionType)connectionTypeBox.SelectedItem;
            DirectionFinder.DF_TYPE dfType = (DirectionFinder.DF_TYPE)dfTypeBox.SelectedItem;
            Receiver.ReceiverType rxType = (Receiver.ReceiverType)rxTypeBox.SelectedItem;
            // The trimmed text is used both for comparison and for storage.
            string address = addressBox.Text.Trim();
            int portNumber = (int)portNumberBox.Value;
            int dfAddress = (int)dfAddressBox.Value;
            int rxAddress = (int)rxAddressBox.Value;

            // The address is compared with the stored slot for the chosen type. When only the type
            // changed, the first term is already true. Any single difference causes every link and
            // device field below to be rewritten.
            requiresNewSource = type != parms.Type ||
                                address != GetAddress(parms, type) ||
                                portNumber != parms.PortNumber ||
                                dfType != gsd.DFType ||
                                dfAddress != gsd.DFAddress ||
                                rxType != gsd.RXType ||
                                rxAddress != gsd.RXAddress ||
                                userNameBox.Text != (gsd.Username ?? string.Empty) ||
                                passwordBox.Text != (gsd.Password ?? string.Empty);

            if (requiresNewSource)
            {
                parms.Type = type;
                // Only the address slot of the chosen type is written. After switching to SERIAL,
                // PortName keeps its old value.
                if (type == ComConnection.ConnectionType.SERIAL)
                {
                    if (parms.serialPortParameters == null)
                    {
                        // Serial parameters are created the first time a serial link is chosen.
                        parms.serialPortParameters = new SerialPortParameters();
                    }
                    parms.serialPortParameters.ComPortName = address;
                }
                else
                {
                    parms.PortName = address;
                }
                parms.PortNumber = portNumber;
                // This comparison must come before DFType is overwritten below, or the protocol
                // would never be updated.
                if (dfType != gsd.DFType)
                {
                    SetProtocolForDF(gsd, dfType);
                }
                gsd.DFType = dfType;
                gsd.DFAddress = dfAddress;
                gsd.RXType = rxType;
                gsd.RXAddress = rxAddress;
                gsd.Username = userNameBox.Text;
                gsd.Password = passwordBox.Text;
                gsd.IsDirty = true;
            }

            // A rename alone marks the data dirty but leaves RequiresNewSource false.
            if (gsd.Name != displayControl.SiteName)
            {
                gsd.Name = displayControl.SiteName;
                gsd.IsDirty = true;
            }
            // Display settings are copied on every OK and never set IsDirty.
            sourceData.Color = displayControl.SelectedColor;
            sourceData.BearingLineWidth = displayControl.SelectedLineWidth;
            sourceData.Size = displayControl.SelectedSize;

            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// The link speaks the protocol of its direction finder; the SIM direction finder reads
        /// simulation text.
        /// </summary>
        private static void SetProtocolForDF(GeoSourceData gsd, DirectionFinder.DF_TYPE dfType)
        {
            // A DF type with no case here leaves the encoder and decoder as they were.
            switch (dfType)
            {
                case DirectionFinder.DF_TYPE.DDF6001:
                    gsd.EncoderType = STEncoder.EncoderType.DDF6001;
                    gsd.DecoderType = STDecoder.DecoderType.DDF6001;
                    break;
                case DirectionFinder.DF_TYPE.DDF6002:
                    gsd.EncoderType = STEncoder.EncoderType.DDF6002;
                    gsd.DecoderType = STDecoder.DecoderType.DDF6002;
                    break;
                case DirectionFinder.DF_TYPE.MPT:
                    gsd.EncoderType = STEncoder.EncoderType.MPT;
                    gsd.DecoderType = STDecoder.DecoderType.MPT;
                    break;
                case DirectionFinder.DF_TYPE.SIM:
                    gsd.EncoderType = STEncoder.EncoderType.SimText;
                    gsd.DecoderType = STDecoder.DecoderType.SimText;
                    break;
            }
        }

        #region Layout

        private static Label AddLabel(Control parent, string text, int x, int y)
        {
            Label label = new Label();
            label.AutoSize = true;
            label.Text = text;
            label.Location = new Point(x, y + 3);
            parent.Controls.Add(label);
            return label;
        }

        /// <summary>
        /// DropDownList allows no free text, and the items are the boxed enum values. That is why
        /// LoadSettings can select by value and okButton_Click can cast SelectedItem back to the
        /// enum.
        /// </summary>
        private static ComboBox AddEnumBox(Control parent, Type enumType, int x, int y, string name)
        {
            ComboBox box = new ComboBox();
            box.DropDownStyle = ComboBoxStyle.DropDownList;
            foreach (object value in Enum.GetValues(enumType))
            {
                box.Items.Add(value);
            }
            box.Name = name;
            box.Location = new Point(x, y);
            box.Size = new Size(130, 21);
            parent.Controls.Add(box);
            return box;
        }

        /// <summary>
        /// Minimum is 0, so a negative stored value is shown, and then written back, as 0.
        /// </summary>
        private static NumericUpDown AddNumberBox(Control parent, int maximum, int x, int y, string name)
        {
            NumericUpDown box = new NumericUpDown();
            box.Minimum = 0;
            box.Maximum = maximum;
            box.Name = name;
            box.Location = new Point(x, y);
            box.Size = new Size(70, 20);
            parent.Controls.Add(box);
            return box;
        }

        private static TextBox AddTextBox(Control parent, int x, int y, string name)
        {
            TextBox box = new TextBox();
            box.Name = name;
            box.Location = new Point(x, y);
            box.Size = new Size(170, 20);
            parent.Controls.Add(box);
            return box;
        }

        /// <summary>
        /// The type box's handler is attached here, before LoadSettings runs. AcceptButton lets
        /// Enter run okButton_Click. The Cancel button's DialogResult closes the dialog without
        /// calling it.
        /// </summary>
        private void InitializeComponent()
        {
            SuspendLayout();
            Text = "Site";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(300, 440);

            displayControl = new SourceDisplayControl(sourceData);
            displayControl.Location = new Point(8, 8);
            Controls.Add(displayControl);

            GroupBox linkGroup = new GroupBox();
            linkGroup.Text = "Link";
            linkGroup.Location = new Point(8, 128);
            linkGroup.Size = new Size(284, 104);
            Controls.Add(linkGroup);
            AddLabel(linkGroup, "Connection", 8, 20);
            connectionTypeBox = AddEnumBox(linkGroup, typeof(ComConnection.ConnectionType), 100, 20, "connectionTypeBox");
            connectionTypeBox.SelectedIndexChanged += connectionTypeBox_SelectedIndexChanged;
            AddLabel(linkGroup, "Address / port", 8, 46);
            addressBox = AddTextBox(linkGroup, 100, 46, "addressBox");
            AddLabel(linkGroup, "Port number", 8, 72);
            portNumberBox = AddNumberBox(linkGroup, 65535, 100, 72, "portNumberBox");

            GroupBox deviceGroup = new GroupBox();
            deviceGroup.Text = "Devices";
            deviceGroup.Location = new Point(8, 240);
            deviceGroup.Size = new Size(284, 160);
            Controls.Add(deviceGroup);
            AddLabel(deviceGroup, "DF type", 8, 20);
            dfTypeBox = AddEnumBox(deviceGroup, typeof(DirectionFinder.DF_TYPE), 100, 20, "dfTypeBox");
            AddLabel(deviceGroup, "DF address", 8, 46);
            dfAddressBox = AddNumberBox(deviceGroup, 255, 100, 46, "dfAddressBox");
            AddLabel(deviceGroup, "Receiver type", 8, 72);
            rxTypeBox = AddEnumBox(deviceGroup, typeof(Receiver.ReceiverType), 100, 72, "rxTypeBox");
            AddLabel(deviceGroup, "Receiver address", 8, 98);
            rxAddressBox = AddNumberBox(deviceGroup, 255, 100, 98, "rxAddressBox");
            AddLabel(deviceGroup, "User / password", 8, 124);
            userNameBox = AddTextBox(deviceGroup, 100, 124, "userNameBox");
            userNameBox.Width = 84;
            passwordBox = AddTextBox(deviceGroup, 188, 124, "passwordBox");
            passwordBox.Width = 84;
            passwordBox.UseSystemPasswordChar = true;

            okButton = new Button();
            okButton.Name = "okButton";
            okButton.Text = "OK";
            okButton.Location = new Point(136, 408);
            okButton.Click += okButton_Click;
            Controls.Add(okButton);
            cancelButton = new Button();
            cancelButton.Text = "Cancel";
            cancelButton.DialogResult = DialogResult.Cancel;
            cancelButton.Location = new Point(217, 408);
            Controls.Add(cancelButton);
            AcceptButton = okButton;
            CancelButton = cancelButton;
            ResumeLayout(false);
        }

        #endregion
    }
}
