/*
 * Edits, loads and sends the settings of one RDS encoder. One BarrSerial instance holds the
 * settings: RDSStructInit or MessageParser fills its fields, and ShowSettings copies them into the
 * editors. StoreSettings copies the editors back before RDSMessageForm builds the packet that
 * SerialWrite sends. Read and Write stay disabled until SerialInit succeeds, and a later failed
 * open disables them again. Send and Update copy the address box into the BarrTCP instance's
 * server before each call, and Update is enabled only after FirmwareRead has returned a non-empty
 * header.
 */
using System;
using System.Drawing;
using System.IO.Ports;
using System.Text;
using System.Windows.Forms;

namespace BarracudaRDS {
    /// <summary>
    /// The main window: edits one BarrSerial's settings, moves them over the serial line, sends
    /// BarrTCP commands and runs the firmware update. Controls are laid out in code.
    /// </summary>
    public class MainForm : Form {
        /// <summary>
        /// The single settings model: ShowSettings and StoreSettings both work on its fields, and
        /// Defaults and Read overwrite it in place.
        /// </summary>
        private BarrSerial serial = new BarrSerial();
        /// <summary>
        /// Its server field starts the address box and is overwritten from that box at every Send
        /// and Update, so edits to the box take effect on the next call.
        /// </summary>
        private BarrTCP tcp = new BarrTCP();

        /// <summary>
        /// Filled with port names once, at construction, so ports that appear later are not listed.
        /// </summary>
        private ComboBox portBox = new ComboBox();
        private Button readButton;
        private Button writeButton;
        /// <summary>
        /// PS i edits serial.PS[i], for i from 0 to 3.
        /// </summary>
        private TextBox[] psBoxes = new TextBox[4];
        private TextBox radioTextBox = new TextBox();
        private NumericUpDown psLenBox = new NumericUpDown();
        private NumericUpDown piCodeBox = new NumericUpDown();
        private NumericUpDown ptyCodeBox = new NumericUpDown();
        private NumericUpDown outputLevelBox = new NumericUpDown();
        private NumericUpDown timeChangeBox = new NumericUpDown();
        /// <summary>
        /// AF i edits serial.AF_Value[i]; the maximum set below lets the ushort cast in
        /// StoreSettings keep each value unchanged.
        /// </summary>
        private NumericUpDown[] afBoxes = new NumericUpDown[4];
        private CheckBox tpCheck = new CheckBox();
        private CheckBox taCheck = new CheckBox();
        private CheckBox msCheck = new CheckBox();
        private CheckBox stereoCheck = new CheckBox();
        private CheckBox artHeadCheck = new CheckBox();
        private CheckBox compressedCheck = new CheckBox();
        private CheckBox noStaticPtyCheck = new CheckBox();
        private CheckBox rtFlagCheck = new CheckBox();
        private TextBox serverBox = new TextBox();
        private ComboBox commandBox = new ComboBox();
        private TextBox messageBox = new TextBox();
        private TextBox answerBox = new TextBox();
        private Label headerLabel = new Label();
        private Button updateButton;
        private ProgressBar progressBar = new ProgressBar();

        /* MainForm
         * LAYS OUT THE CONTROLS AND SHOWS THE DEFAULT SETTINGS
         */
        public MainForm() {
            this.Text = "Barracuda RDS";
            this.ClientSize = new Size(780, 500);

            // Serial line
            this.portBox.Items.AddRange(SerialPort.GetPortNames());
            // With no ports, nothing is selected and portBox.Text stays empty unless the user
            // types a name, and OpenClick passes that text to SerialInit as it is.
            if (this.portBox.Items.Count > 0)
                this.portBox.SelectedIndex = 0;
            // A labelled control is shifted 110 pixels right, so this box spans x 120 to 280,
            // where the Open button starts.
            Place("Serial port", this.portBox, 10, 10, 160);
            AddButton("Open", 280, 10, OpenClick);
            this.readButton = AddButton("Read", 370, 10, ReadClick);
            this.writeButton = AddButton("Write", 460, 10, WriteClick);
            this.readButton.Enabled = this.writeButton.Enabled = false;
            AddButton("Defaults", 550, 10, DefaultsClick);

            // Settings
            for (int i = 0; i < 4; i++) {
                // MaxLength counts typed characters, not bytes; StoreText still cuts the encoded
                // text to the field's length.
                this.psBoxes[i] = new TextBox { MaxLength = 8 };
                // Rows are 28 pixels apart, so PS 1 is at y 50 and PS 4 at y 134.
                Place("PS " + (i + 1), this.psBoxes[i], 10, 50 + i * 28, 130);
                this.afBoxes[i] = new NumericUpDown { Maximum = ushort.MaxValue };
                Place("AF " + (i + 1), this.afBoxes[i], 260, 50 + i * 28, 130);
            }
            this.radioTextBox.MaxLength = 64;
            Place("Radio text", this.radioTextBox, 10, 162, 500);
            Place("PS length", this.psLenBox, 10, 190, 130);
            // Shown in hex, so a PI code of 0x1234 appears as 1234.
            this.piCodeBox.Hexadecimal = true;
            this.piCodeBox.Maximum = ushort.MaxValue;
            Place("PI code (hex)", this.piCodeBox, 10, 218, 130);
            Place("PTY code", this.ptyCodeBox, 260, 190, 130);
            Place("Output level", this.outputLevelBox, 260, 218, 130);
            Place("Time change", this.timeChangeBox, 260, 246, 130);
            // NumericUpDown's default maximum is 100. Setting Value above Maximum throws, so
            // ShowSettings needs 255 here for every byte value a read packet can hold.
            foreach (NumericUpDown box in new[] { this.psLenBox, this.ptyCodeBox, this.outputLevelBox, this.timeChangeBox })
                box.Maximum = byte.MaxValue;
            CheckBox[] checks = { this.tpCheck, this.taCheck, this.msCheck, this.stereoCheck,
                this.artHeadCheck, this.compressedCheck, this.noStaticPtyCheck, this.rtFlagCheck };
            string[] names = { "TP", "TA", "MS", "Stereo", "Artificial head", "Compressed", "No static PTY", "RT flag" };
            for (int i = 0; i < checks.Length; i++) {
                checks[i].Text = names[i];
                // i / 4 picks the column and i % 4 the row. For example, i = 5 (Compressed) goes
                // to x 650, y 78.
                Place(null, checks[i], 520 + (i / 4) * 130, 50 + (i % 4) * 28, 125);
            }

            // TCP
            this.serverBox.Text = this.tcp.server;
            Place("Encoder address", this.serverBox, 10, 290, 130);
            // Read once here; a null gateway is shown as none.
            System.Net.IPAddress gateway = BarrTCP.GetDefaultGateway();
            Place(null, new Label { Text = "Default gateway: " + (gateway == null ? "none" : gateway.ToString()) }, 260, 293, 300);
            this.commandBox.DropDownStyle = ComboBoxStyle.DropDownList;
            // Every CommType value is listed in enum order. Index 0 is selected and the list
            // cannot be typed into, so SelectedItem in SendClick always holds a CommType.
            foreach (BarrTCP.CommType command in Enum.GetValues(typeof(BarrTCP.CommType)))
                this.commandBox.Items.Add(command);
            this.commandBox.SelectedIndex = 0;
            Place("Command", this.commandBox, 10, 318, 130);
            Place("Message", this.messageBox, 260, 318, 270);
            AddButton("Send", 640, 318, SendClick);
            this.answerBox.Multiline = true;
            this.answerBox.ReadOnly = true;
            this.answerBox.ScrollBars = ScrollBars.Vertical;
            Place("Answer", this.answerBox, 10, 346, 640);
            // Place sets only the width, so the height is set afterwards.
            this.answerBox.Height = 60;

            // Firmware
            AddButton("Open firmware", 10, 420, OpenFirmwareClick).Width = 120;
            Place("Header", this.headerLabel, 140, 424, 200);
            this.updateButton = AddButton("Update", 450, 420, UpdateClick);
            this.updateButton.Enabled = false;
            Place(null, this.progressBar, 10, 460, 740);

            // ShowSettings reads the serial fields, so they are set to defaults first.
            this.serial.RDSStructInit();
            ShowSettings();
        }

        /* Place
         * ADDS A CONTROL WITH ITS LABEL IN FRONT
         */
        private void Place(string label, Control control, int x, int y, int width) {
            // With a label, the label takes 108 pixels at y + 3 and the control moves 110 pixels
            // right; without one, the control sits exactly at x.
            if (label != null) {
                this.Controls.Add(new Label { Text = label, Location = new Point(x, y + 3), Width = 108 });
                x += 110;
            }
            control.Location = new Point(x, y);
            control.Width = width;
            this.Controls.Add(control);
        }

        /// <summary>
        /// Returns the button so callers can keep it, enable it or resize it.
        /// </summary>
        private Button AddButton(string text, int x, int y, EventHandler click) {
            Button button = new Button { Text = text };
            button.Click += click;
            Place(null, button, x, y, 85);
            return button;
        }

        /* ShowSettings
         * PUTS THE FIELDS OF BarrSerial INTO THE EDITORS
         */
        private void ShowSettings() {
            for (int i = 0; i < 4; i++) {
                // TrimEnd removes the zero padding that StoreText writes, so ABC stored in an
                // 8-byte field shows as ABC again.
                this.psBoxes[i].Text = Encoding.Default.GetString(this.serial.PS[i]).TrimEnd('\0');
                this.afBoxes[i].Value = this.serial.AF_Value[i];
            }
            this.radioTextBox.Text = Encoding.Default.GetString(this.serial.RadioText).TrimEnd('\0');
            // Each value must lie within its box's range, or the Value setter throws; the
            // constructor's maxima cover the byte and ushort fields.
            this.psLenBox.Value = this.serial.PS_len;
            this.piCodeBox.Value = this.serial.PI_Code;
            this.ptyCodeBox.Value = this.serial.PTY_Code;
            this.outputLevelBox.Value = this.serial.OutputLevel;
            this.timeChangeBox.Value = this.serial.TimeChange;
            // Any nonzero byte counts as checked, so a flag read as 2 is written back as 1.
            this.tpCheck.Checked = this.serial.TP_Code != 0;
            this.taCheck.Checked = this.serial.TA_Code != 0;
            this.msCheck.Checked = this.serial.MS_Code != 0;
            this.stereoCheck.Checked = this.serial.DI_Stereo != 0;
            this.artHeadCheck.Checked = this.serial.DI_ArtHead != 0;
            this.compressedCheck.Checked = this.serial.DI_Compressed != 0;
            this.noStaticPtyCheck.Checked = this.serial.DI_NoStaticPTY != 0;
            this.rtFlagCheck.Checked = this.serial.RT_Flag != 0;
        }

        /* StoreSettings
         * PUTS THE EDITORS INTO THE FIELDS OF BarrSerial
         */
        private void StoreSettings() {
            for (int i = 0; i < 4; i++) {
                // Writes into the existing arrays, so each field keeps the length that
                // RDSStructInit or MessageParser gave it.
                StoreText(this.psBoxes[i].Text, this.serial.PS[i]);
                this.serial.AF_Value[i] = (ushort)this.afBoxes[i].Value;
            }
            StoreText(this.radioTextBox.Text, this.serial.RadioText);
            this.serial.PS_len = (byte)this.psLenBox.Value;
            this.serial.PI_Code = (ushort)this.piCodeBox.Value;
            this.serial.PTY_Code = (byte)this.ptyCodeBox.Value;
            this.serial.OutputLevel = (byte)this.outputLevelBox.Value;
            this.serial.TimeChange = (byte)this.timeChangeBox.Value;
            // Flags are always stored as exactly 0 or 1.
            this.serial.TP_Code = (byte)(this.tpCheck.Checked ? 1 : 0);
            this.serial.TA_Code = (byte)(this.taCheck.Checked ? 1 : 0);
            this.serial.MS_Code = (byte)(this.msCheck.Checked ? 1 : 0);
            this.serial.DI_Stereo = (byte)(this.stereoCheck.Checked ? 1 : 0);
            this.serial.DI_ArtHead = (byte)(this.artHeadCheck.Checked ? 1 : 0);
            this.serial.DI_Compressed = (byte)(this.compressedCheck.Checked ? 1 : 0);
            this.serial.DI_NoStaticPTY = (byte)(this.noStaticPtyCheck.Checked ? 1 : 0);
            this.serial.RT_Flag = (byte)(this.rtFlagCheck.Checked ? 1 : 0);
        }

        /* StoreText
         * FILLS A FIXED-LENGTH FIELD WITH THE TEXT, ZEROS AFTER IT, KEEPING ITS LENGTH
         */
        private static void StoreText(string text, byte[] field) {
            // Uses the same encoding that ShowSettings decodes with, so text that fits returns
            // unchanged.
            byte[] bytes = Encoding.Default.GetBytes(text);
            // Clearing first keeps a shorter text from leaving old bytes behind. For example, 7
            // bytes in an 8-byte field leave one zero, 10 bytes keep only the first 8, and empty
            // text gives all zeros.
            Array.Clear(field, 0, field.Length);
            Array.Copy(bytes, field, Math.Min(bytes.Length, field.Length));
        }

        private void OpenClick(object sender, EventArgs e) {
            // The box also accepts a typed port name, which is passed as it is.
            bool opened = this.serial.SerialInit(this.portBox.Text);
            this.readButton.Enabled = this.writeButton.Enabled = opened;
            if (!opened)
                MessageBox.Show("Cannot open serial port " + this.portBox.Text, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        private void DefaultsClick(object sender, EventArgs e) {
            // Resets only the local fields and editors; nothing is sent to the encoder.
            this.serial.RDSStructInit();
            ShowSettings();
        }

        private void WriteClick(object sender, EventArgs e) {
            // Must run before RDSMessageForm, or the packet would carry the old field values
            // rather than the edits.
            StoreSettings();
            this.serial.SerialWrite(this.serial.RDSMessageForm());
        }

        private void ReadClick(object sender, EventArgs e) {
            byte[] packet = this.serial.SerialRead();
            // Anything shorter than 122 bytes, the length of one settings packet, counts as no
            // answer; a longer buffer goes to MessageParser as it is.
            if (packet.Length < 122) {
                MessageBox.Show("The encoder sent no settings.", "Read", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            this.serial.MessageParser(packet);
            ShowSettings();
        }

        private void SendClick(object sender, EventArgs e) {
            this.tcp.server = this.serverBox.Text;
            string answer = this.tcp.TransmitPacket((BarrTCP.CommType)this.commandBox.SelectedItem, this.messageBox.Text);
            // Shows the answer as text, then its bytes in hex; for example, an answer of hi adds
            // 68-69. ASCII encodes any non-ASCII character as 3F.
            this.answerBox.Text = answer + Environment.NewLine + BitConverter.ToString(Encoding.ASCII.GetBytes(answer));
        }

        private void OpenFirmwareClick(object sender, EventArgs e) {
            string header = this.tcp.FirmwareRead();
            // An empty header leaves the label and the Update button as they were.
            if (header.Length > 0) {
                this.headerLabel.Text = header;
                this.updateButton.Enabled = true;
            }
        }

        private void UpdateClick(object sender, EventArgs e) {
            this.tcp.server = this.serverBox.Text;
            // Resets the bar so FirmwareUpdater starts from an empty bar.
            this.progressBar.Value = 0;
            this.tcp.FirmwareUpdater(this.progressBar);
        }
    }
}
