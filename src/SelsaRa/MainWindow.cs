/*
 * Runs the start window. The constructor sets debug mode from GlobalFunctions, opens the shared
 * append-mode log under the user's documents folder, reads NIC_INDEX and BAUDRATE from SelsaRa.ini
 * in the working directory and builds the serial helper with that baud rate. Connect, or Return in
 * the address box, builds a SensorWindow for the typed IP or COM port with the Telnet port and the
 * next id, and shows it only if its constructor reports success. The log closes with this window.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Windows.Forms;

namespace SelsaRa
{
    public class MainWindow : Form
    {
        public enum DeviceMode { APPLICATION, BOOT }
        public enum DeviceClass { EA1, UAE, JUNO, WFA, WFM }

        public struct MainStartupParmsFromIniFile
        {
            public int NIC_INDEX;           // counts from 1
            public int BAUDRATE;
        }

        private const string IniFileName = "SelsaRa.ini";
        private const int TelnetPort = 23;

        /// <summary>
        /// Static so every window writes to the same log; null while closed or when opening failed.
        /// </summary>
        public static StreamWriter GlobalLogFile;
        public MainStartupParmsFromIniFile MainStartup;
        public ComPortClassFunctions ComPortClass;
        public ComboBox NetInterfacesComboBox;
        private ComboBox AddressComboBox;
        private Button ConnectButton;
        private string[] NetInterfaceNames;
        /// <summary>
        /// Goes up once per connect attempt, failed ones included, so no id repeats while the
        /// program runs.
        /// </summary>
        private int NextSensorId = 0;

        public MainWindow()
        {
            GlobalFunctions.DebugModeEn = GlobalFunctions.DebugGroupBoxEn();
            OpenGlobalLogFile();
            ReadMainStartupParmsIniFile(out MainStartup);
            ComPortClass = new ComPortClassFunctions(MainStartup.BAUDRATE);
            NetInterfaceNames = NetworkInterface.GetAllNetworkInterfaces().Select(n => n.Name).ToArray();

            Text = "SelsaRa";
            ClientSize = new Size(420, 110);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;

            MenuStrip menu = new MenuStrip();
            ToolStripMenuItem setup = new ToolStripMenuItem("Setup");
            setup.DropDownItems.Add("Startup Configuration", null, StartupConfig_Click);
            ToolStripMenuItem help = new ToolStripMenuItem("Help");
            help.DropDownItems.Add("Open User Manual", null, (s, e) => OpenHelpFile());
            menu.Items.AddRange(new ToolStripItem[] { setup, help });

            Label addressLabel = new Label { Text = "Device (IP or COM port):", Location = new Point(10, 35), AutoSize = true };
            AddressComboBox = new ComboBox { Name = "AddressComboBox", Location = new Point(160, 32), Size = new Size(160, 21) };
            AddressComboBox.Items.AddRange(ComPortClassFunctions.PresentComPortNames());
            ConnectButton = new Button { Name = "ConnectButton", Text = "Connect", Location = new Point(330, 31), Size = new Size(80, 23) };
            ConnectButton.Click += ConnectButton_Click;
            AddressComboBox.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) ConnectButton_Click(s, e); };

            Label nicLabel = new Label { Text = "Network interface:", Location = new Point(10, 70), AutoSize = true };
            NetInterfacesComboBox = new ComboBox { Name = "NetInterfacesComboBox", Location = new Point(160, 67), Size = new Size(250, 21), DropDownStyle = ComboBoxStyle.DropDownList };
            NetInterfacesComboBox.Items.AddRange(NetInterfaceNames);
            // A stored index outside 1..count, such as 0 or one for an adapter no longer present,
            // leaves no interface selected.
            if (MainStartup.NIC_INDEX >= 1 && MainStartup.NIC_INDEX <= NetInterfaceNames.Length)
            {
                NetInterfacesComboBox.SelectedIndex = MainStartup.NIC_INDEX - 1;
            }

            Controls.AddRange(new Control[] { menu, addressLabel, AddressComboBox, ConnectButton, nicLabel, NetInterfacesComboBox });
            MainMenuStrip = menu;
            FormClosed += MainWindow_FormClosed;
        }

        private void OpenGlobalLogFile()
        {
            // Only the first call opens the log; later calls keep the writer already open.
            if (GlobalLogFile != null) return;
            try
            {
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "SelsaRa");
                Directory.CreateDirectory(path);
                // Appends, so the log grows across runs; AutoFlush writes each entry through at
                // once.
                GlobalLogFile = new StreamWriter(Path.Combine(path, "SelsaRa.log"), true, Encoding.Default);
                GlobalLogFile.AutoFlush = true;
                GlobalLogFile.Write(GlobalFunctions.DateTimeString() + "SelsaRa started");
            }
            catch
            {
                GlobalLogFile = null;
            }
        }

        private void MainWindow_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (GlobalLogFile != null)
            {
                GlobalLogFile.Close();
                // Cleared so a later OpenGlobalLogFile opens a new writer instead of returning
                // early.
                GlobalLogFile = null;
            }
        }

        /// <summary>
        /// Lines are read as KEY=value with spaces trimmed; later lines win and unknown keys are
        /// skipped.
        /// </summary>
        public void ReadMainStartupParmsIniFile(out MainStartupParmsFromIniFile param)
        {
            param.NIC_INDEX = 1;
            param.BAUDRATE = GlobalFunctions.DefaultBaudRate;
            try
            {
                foreach (string line in File.ReadAllLines(IniFileName))
                {
                    string[] pair = line.Split('=');
                    if (pair[0].Trim() == "NIC_INDEX") param.NIC_INDEX = Convert.ToInt32(pair[1].Trim());
                    if (pair[0].Trim() == "BAUDRATE") param.BAUDRATE = Convert.ToInt32(pair[1].Trim());
                }
            }
            catch
            {
                // Any failure, a missing file, a bad number or "NIC_INDEX" with no '=', also drops
                // values already read back to the defaults.
                param.NIC_INDEX = 1;
                param.BAUDRATE = GlobalFunctions.DefaultBaudRate;
            }
        }

        public void WriteMainStartupParmsIniFile(MainStartupParmsFromIniFile param)
        {
            try
            {
                // Example: NIC_INDEX 2 and BAUDRATE 115200 write
                // "NIC_INDEX=2\r\nBAUDRATE=115200\r\n", the form the reader above parses.
                File.WriteAllText(IniFileName, "NIC_INDEX=" + param.NIC_INDEX + "\r\nBAUDRATE=" + param.BAUDRATE + "\r\n");
            }
            catch (Exception e)
            {
                MessageBox.Show("Failed to save " + IniFileName + ": " + e.Message, Text);
            }
        }

        private void StartupConfig_Click(object sender, EventArgs e)
        {
            using (MainStartupConfig config = new MainStartupConfig(NetInterfaceNames, this))
            {
                config.ShowDialog(this);
            }
        }

        private void ConnectButton_Click(object sender, EventArgs e)
        {
            OpenSensorWindow(AddressComboBox.Text.Trim());
        }

        private void OpenSensorWindow(string address)
        {
            // An empty or all-blank address does nothing and uses up no id.
            if (address == "") return;
            bool res;
            // When res is false the half-built window is disposed and never shown.
            SensorWindow sw = new SensorWindow(address, TelnetPort, NextSensorId++, ComPortClass.baud_rate, out res);
            if (!res)
            {
                sw.Dispose();
                return;
            }
            sw.FormClosed += SensorWindow_FormClosed;
            sw.Show();
        }

        // The firmware upgrade closes the window with NeedRestartSensorWindows set: open it again
        private void SensorWindow_FormClosed(object sender, FormClosedEventArgs e)
        {
            SensorWindow sw = (SensorWindow)sender;
            if (sw.NeedRestartSensorWindows && !IsDisposed)
            {
                // BeginInvoke runs the reopen after the closing window's event has finished; the
                // IsDisposed check skips it once this main window is gone.
                BeginInvoke((Action)(() => OpenSensorWindow(sw.DeviceInterfaceAddress)));
            }
        }

        public static void OpenHelpFile()
        {
            string manual = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "README.md");
            try
            {
                // On Unix the path is quoted for xdg-open, so spaces in the install folder keep it
                // one argument.
                if (Environment.OSVersion.Platform == PlatformID.Unix)
                {
                    Process.Start("xdg-open", "\"" + manual + "\"");      // Mono hands no plain file to the desktop's opener
                }
                else
                {
                    // Elsewhere the file is started directly and opens in whatever program the
                    // shell links to .md files.
                    Process.Start(manual);
                }
            }
            catch (Exception e)
            {
                MessageBox.Show("Cannot open the user manual " + manual + "\n" + e.Message, "SelsaRa");
            }
        }
    }
}
