/*
 * Builds a dialog that shows and changes an Ethernet meter's network settings. The constructor
 * lays out the fields, then asks the device with NS and fills them from the reply, reporting
 * through CommResult whether that read and parse worked. Save sends the edited address, mask,
 * gateway and DHCP flag back in one NS command, then a reset command if that box is ticked; the
 * MAC is shown read-only and never sent.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Windows.Forms;

namespace SelsaRa
{
    // Setup -> Device: the network setup of an Ethernet meter
    class SensorSetupDisplayView : Form
    {
        private SensorWindow SW;
        private GlobalFunctions.NetParametersForSetting NetParameters;
        private TextBox AddressTextBox;
        private TextBox MaskTextBox;
        private TextBox GatewayTextBox;
        private TextBox MacTextBox;
        private CheckBox DhcpCheckBox;
        private CheckBox ResetCheckBox;

        /// <summary>
        /// The form is fully built even when CommResult is false, so the caller decides whether to
        /// show or dispose it.
        /// </summary>
        public SensorSetupDisplayView(string caption, SensorWindow sw, out bool CommResult)
        {
            SW = sw;
            Text = "Device Setup: " + caption;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            ClientSize = new Size(300, 210);
            AddressTextBox = AddField("AddressTextBox", "IP address:", 0);
            MaskTextBox = AddField("MaskTextBox", "Subnet mask:", 1);
            GatewayTextBox = AddField("GatewayTextBox", "Gateway:", 2);
            MacTextBox = AddField("MacTextBox", "MAC:", 3);
            MacTextBox.ReadOnly = true;
            DhcpCheckBox = new CheckBox { Name = "DhcpCheckBox", Text = "DHCP", Location = new Point(10, 130), AutoSize = true };
            ResetCheckBox = new CheckBox { Name = "ResetCheckBox", Text = "Reset after save", Location = new Point(110, 130), AutoSize = true };
            Button save = new Button { Name = "SaveButton", Text = "Save", Location = new Point(10, 170) };
            save.Click += SaveButton_Click;
            Button cancel = new Button { Text = "Cancel", Location = new Point(110, 170) };
            cancel.Click += (s, e) => Close();
            Controls.AddRange(new Control[] { DhcpCheckBox, ResetCheckBox, save, cancel });
            CommResult = ReadNetParameters();
        }

        private TextBox AddField(string name, string caption, int row)
        {
            // Rows are 30 pixels apart; row 2, for example, puts the label at y 73 and its box at
            // y 70.
            Controls.Add(new Label { Text = caption, Location = new Point(10, 13 + row * 30), AutoSize = true });
            TextBox box = new TextBox { Name = name, Location = new Point(110, 10 + row * 30), Size = new Size(170, 20) };
            Controls.Add(box);
            return box;
        }

        // NS -> * <address> <mask> <gateway> <MAC> <DHCP 0|1>
        private bool ReadNetParameters()
        {
            string ans;
            if (!SW.SendCommand("NS", "*", out ans))
            {
                return false;
            }
            try
            {
                // The text after the first '*' is split into words after
                // GlobalFunctions.RemoveDoubleSpaces; a missing or unparsable word throws, the
                // read counts as failed and the boxes stay empty.
                string[] words = GlobalFunctions.RemoveDoubleSpaces(ans.Substring(ans.IndexOf('*') + 1)).Split(' ');
                NetParameters.Local = IPAddress.Parse(words[0]);
                NetParameters.Subnet = IPAddress.Parse(words[1]);
                NetParameters.Gateway = IPAddress.Parse(words[2]);
                // Colons become dashes and letters go upper case, the form PhysicalAddress.Parse
                // accepts, so a MAC written with either separator parses.
                NetParameters.MAC = PhysicalAddress.Parse(words[3].Replace(':', '-').ToUpper());
                // Only the word "1" means DHCP on; any other value reads as off.
                NetParameters.DHCP_en = words[4] == "1";
            }
            catch
            {
                return false;
            }
            AddressTextBox.Text = NetParameters.Local.ToString();
            MaskTextBox.Text = NetParameters.Subnet.ToString();
            GatewayTextBox.Text = NetParameters.Gateway.ToString();
            // BitConverter shows the bytes as dash-separated hex pairs.
            MacTextBox.Text = BitConverter.ToString(NetParameters.MAC.GetAddressBytes());
            DhcpCheckBox.Checked = NetParameters.DHCP_en;
            return true;
        }

        private void SaveButton_Click(object sender, EventArgs e)
        {
            NetParameters.DHCP_en = DhcpCheckBox.Checked;
            NetParameters.ResetAfterSaveERROM = ResetCheckBox.Checked;
            string cmd = "NS " + AddressTextBox.Text.Trim() + " " + MaskTextBox.Text.Trim() + " " + GatewayTextBox.Text.Trim() + " " + (NetParameters.DHCP_en ? "1" : "0");
            string ans;
            // No expected text is passed, but the reply must start with '*'; on a failed send or
            // any other reply the command and reply go to MessagePopUp with the sensor's buffer
            // file, and the dialog stays open.
            if (!SW.SendCommand(cmd, "", out ans) || !ans.StartsWith("*"))
            {
                StreamWriter log = SW.SensorBufferFile;
                GlobalFunctions.MessagePopUp("Setup not saved: $" + cmd + " -> " + ans, ref log, Text);
                return;
            }
            // The reset goes out only after the settings were accepted; its result is not examined
            // and the dialog closes either way.
            if (NetParameters.ResetAfterSaveERROM)
            {
                SW.SendCommand("RS 8", "*");
            }
            Close();
        }
    }
}
