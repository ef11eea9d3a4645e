/*
 * Handles firmware upgrade checks and a set of device and Telnet tools for one sensor window.
 * CheckClassDevice queries VE and stores DeviceClass, DeviceMode and DeviceVersion, which
 * StartUpgrade, CheckNewFirmwareFile and StartDownloadMode then read, so the device must be
 * queried before those values drive a decision. CheckNewFirmwareFile finds the newest matching
 * .bin file through CheckMaxEnableFirmwareVersionFile and asks the user whether to upgrade. Pulse
 * width changes go out as PL commands, are awaited by polling HP and followed by a reread of
 * settings. The echo, speed test and continuous send handlers keep their state in
 * TelnetEchoEnFlag, TestSpeedFlag and currentSensor.CS_Mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.Drawing;


namespace SelsaRa
{
    public partial class SensorWindow : Form
    {
        #region Upradete Firmware
        // Firmware upgrade
        private void StartUpgrade(bool EnMsgNeedUpgrade)
        {
            // Picks the transfer method from the connection: serial/USB links use Binary128 except
            // for WFM devices, which use ASCII like Ethernet and every other connection type. The
            // DeviceClass read here is whatever CheckClassDevice last stored.
            FirmwarUpgradeClass.UpgradeMethod fum;
            switch (this.TypeOfConnection)
            {
                case ConnectionType.RS232_USB:
                    fum = FirmwarUpgradeClass.UpgradeMethod.Binary128;
                    if (DeviceClass == MainWindow.DeviceClass.WFM) fum = FirmwarUpgradeClass.UpgradeMethod.ASCII;
                    break;
                case ConnectionType.EthernetTelnet:
                    fum = FirmwarUpgradeClass.UpgradeMethod.ASCII;
                    break;
                default:
                    fum= FirmwarUpgradeClass.UpgradeMethod.ASCII; 
                    break;
            }
            // The new upgrader replaces any earlier FUC, and its state is set to
            // CHECK_IF_NEED_UPGRADE before the state machine runs, so each upgrade starts from the
            // version check.
            FUC = new FirmwarUpgradeClass(this, fum);
            FUC.UpgradeState = FirmwarUpgradeClass.FirmwarUpgradeState.CHECK_IF_NEED_UPGRADE;
            if (SensorBufferFile != null)
            {
                // Logged only when a sensor buffer file is open.
                SensorBufferFile.Write(GlobalFunctions.DateTimeString()+"Start Upgrate!Method:" + fum.ToString());
            }
            FUC.FirmwarUpgradeStateMachine(EnMsgNeedUpgrade);
        }


        /// <summary>
        /// upgrade device
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">Event holds an e.</param>
        private void newFirmwareToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // The menu path always enables the need-upgrade messages.
            StartUpgrade(true);
            
        }

        // reading device class, mode and firmware version
        public bool CheckClassDevice()
        {
            string ans;
            bool ret = false;
            // When the VE command fails the method returns false, and DeviceClass, DeviceMode and
            // DeviceVersion keep their previous values.
            if (SendCommand("VE", "*", out ans))
            {
                String DEV = "";
                try
                {
                    // The first character of the reply is skipped, the next two form the device
                    // code and everything from index 3 is parsed as the version with the invariant
                    // culture, so a reply shaped like xUE1.25 gives code UE and version 1.25. If
                    // only the version fails to parse, DEV is already set, so the class is still
                    // recognized with DeviceVersion 0; a reply shorter than three characters
                    // leaves DEV empty and ends in the default case.
                    DEV = ans.Substring(1, 2);
                    DeviceVersion = Convert.ToDouble(ans.Substring(3), System.Globalization.CultureInfo.InvariantCulture);
                }
                catch
                {
                    DeviceVersion = 0;
                }
                // EA, UE, JN, FM and WM are the application firmware of EA1, UAE, JUNO, WFA and
                // WFM, and ED, DE, DJ, FD and WD the boot firmware of the same classes. Any other
                // code returns false and leaves class and mode unchanged.
                switch (DEV)
                {
                    case "EA":
                        DeviceClass = MainWindow.DeviceClass.EA1;
                        DeviceMode = MainWindow.DeviceMode.APPLICATION;
                        ret = true; break;
                    case "UE":
                        DeviceClass = MainWindow.DeviceClass.UAE;
                        DeviceMode = MainWindow.DeviceMode.APPLICATION;
                        ret = true; break;
                    case "JN":
                        DeviceClass = MainWindow.DeviceClass.JUNO;
                        DeviceMode = MainWindow.DeviceMode.APPLICATION;
                        ret = true; break;
                    case "FM":
                        DeviceClass = MainWindow.DeviceClass.WFA;
                        DeviceMode = MainWindow.DeviceMode.APPLICATION;
                        ret = true;
                        break;
                    case "WM":
                        DeviceClass = MainWindow.DeviceClass.WFM;
                        DeviceMode = MainWindow.DeviceMode.APPLICATION;
                        ret = true;
                        break;
                    case "ED":
                        DeviceClass = MainWindow.DeviceClass.EA1;
                        DeviceMode = MainWindow.DeviceMode.BOOT;
                        ret = true; break;
                    case "DE":
                        DeviceClass = MainWindow.DeviceClass.UAE;
                        DeviceMode = MainWindow.DeviceMode.BOOT;
                        ret = true; break;
                    case "DJ":
                        DeviceClass = MainWindow.DeviceClass.JUNO;
                        DeviceMode = MainWindow.DeviceMode.BOOT;
                        ret = true; break;
                    case "FD":
                        DeviceClass = MainWindow.DeviceClass.WFA;
                        DeviceMode = MainWindow.DeviceMode.BOOT;
                        ret = true; break;
                    case "WD":
                        DeviceClass = MainWindow.DeviceClass.WFM;
                        DeviceMode = MainWindow.DeviceMode.BOOT;
                        ret = true; break;
                    default:
                        ret = false; break;
                }
                return ret;
            }
            else return ret;

        }

        // finding the last version number in Firmware folder
        // if a new firmware is found, asking user if he wants to upgrade the connected device
        public bool CheckNewFirmwareFile(out String file_name, bool EnMsgNeedUpgrade)
        {
            // PatternName stays empty for JUNO and any other class not listed, which makes
            // CheckMaxEnableFirmwareVersionFile find no file.
            String PatternName = "";
            Double MaxVer;
            switch (DeviceClass)
            {
                case MainWindow.DeviceClass.UAE:
                    PatternName = "UAEA";
                    break;
                case MainWindow.DeviceClass.EA1:
                    PatternName = "EA1A";
                    break;
                case MainWindow.DeviceClass.WFA:
                    PatternName = "WFA_A";
                    break;
                case MainWindow.DeviceClass.WFM:
                    PatternName = "WFMA";
                    break;
            }
            // Error popups are enabled here, so a missing Firmware folder or no matching file
            // shows a message before the prompts below.
            CheckMaxEnableFirmwareVersionFile(PatternName, out MaxVer, out file_name, true);
            // A device in boot mode is offered an upgrade whatever the file versions are, with No
            // as the default button; answering Yes returns true even when no file was found and
            // file_name is empty.
            if (DeviceMode != MainWindow.DeviceMode.APPLICATION)
            {
                DialogResult diaAns = MessageBox.Show("Warning: Device is in Boot Mode. \nUpgrade anyway?", "Upgrade device " + this.DeviceInterfaceAddress, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
                if (diaAns == DialogResult.Yes)
                {
                    return true;
                }
            }
            else
            {
                // No usable file: nothing is asked and the caller gets false with an empty name.
                if (MaxVer == 0) { file_name = ""; return false; }
                // Example: newest file 2.15 against device 2.10 offers the upgrade with Yes as
                // default, or returns true silently when EnMsgNeedUpgrade is false. Equal versions
                // ask with No as default; an older file only shows a note and returns false.
                if (MaxVer > DeviceVersion)
                {
                    if (EnMsgNeedUpgrade)
                    {
                        DialogResult diaAns2 = MessageBox.Show("Found new firmware version " + MaxVer.ToString("0.00") + "\nDevice firmware version is " + DeviceVersion.ToString("0.00") + "\nUpgrade?", "Upgrade device " + this.DeviceInterfaceAddress, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
                        if (diaAns2 == System.Windows.Forms.DialogResult.Yes)
                        {
                            return true;
                        }
                    }
                    else return true;
                }
                else if (MaxVer == DeviceVersion)
                {
                    DialogResult diaAns = MessageBox.Show("Current version: " + DeviceVersion.ToString("0.00") + "\nFirmware does not need upgrading. \nUpgrade anyway?", "Upgrade device " + this.DeviceInterfaceAddress, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
                    if (diaAns == DialogResult.Yes)
                    {
                        return true;
                    }
                }
                else
                {
                    DialogResult diaAns = MessageBox.Show("Current version: " + DeviceVersion.ToString("0.00") + "\nFirmware does not need upgrading.", "Upgrade device " + this.DeviceInterfaceAddress, MessageBoxButtons.OK);
                }
                
            }
            // Reached for every No answer and for the older-file case.
            return false;
        }

        //find Newest firmware version and filename for specific device
        //receives pattern name to look for, finds the filename and newest version.
        public void CheckMaxEnableFirmwareVersionFile(String PatternNameBinFile, out Double MaxVer, out String FileName, bool ErrEn)
        {
            // Outputs start at 0 and empty, so any failure below leaves them that way.
            MaxVer = 0;
            FileName = "";
            try
            {
                DirectoryInfo di = new DirectoryInfo("Firmware");
                // Only .bin files in the Firmware folder under the current working directory whose
                // names start with the pattern are considered.
                FileInfo[] fi = PatternNameBinFile == "" ? new FileInfo[0] : di.GetFiles(PatternNameBinFile + "*.bin");   //no name for this class: no file
                int nf = fi.Length;
                double[] v = new double[nf];
                int i = 0;

                foreach (FileInfo f in fi)
                {
                    int p1 = PatternNameBinFile.Length;
                    // The version text runs from the end of the pattern up to and including the
                    // first dot; for pattern UAEA and file UAEA0215.bin it is "0215.", which under
                    // a culture with a dot decimal separator parses to 215 and, divided by 100,
                    // gives 2.15. This conversion uses the current culture.
                    int p2 = f.Name.IndexOf('.') + 1;
                    try
                    {
                        // i is advanced before the conversion runs, so a name that fails to parse
                        // still uses up its slot and keeps v aligned with fi; its entry stays 0
                        // and can never be chosen.
                        v[i++] = Convert.ToDouble(f.Name.Substring(p1, p2 - p1)) / 100.0;
                    }
                    catch { continue; }
                }
                // Strict greater-than keeps the first file among equal versions; when all entries
                // are 0, j stays 0 and the first file's name is returned with MaxVer 0.
                int j = 0, k = 0;
                for (; k < nf; k++)
                {
                    if (v[k] > MaxVer) 
                    {
                        MaxVer = v[k];
                        j = k; 
                    }
                }
                // With no matching files fi is empty and this index throws, which lands in the
                // catch with MaxVer 0 and an empty name.
                FileName = fi[j].Name;
            }
            catch {
                // ErrEn decides only whether the problem is shown to the user; the outputs are the
                // same either way.
                if (ErrEn)
                {
                    GlobalFunctions.MessagePopUp("Problem reading/opening bin file for firmware upgrade.\n Check Firmware directory", ref SensorBufferFile, this.Text);
                }
            }
        }

        /// <summary>
        /// Waits for the wanted connection.
        /// </summary>
        /// <returns><c>true</c>, if for wanted connection was waited, <c>false</c> otherwise.</returns>
        public bool WaitForWantedConnection()
        {
                        
            return false;
        }

        // change device's firmware to boot mode
        public bool StartDownloadMode()
        {
            
            try
            {
                // Class and mode are refreshed from the device first, but the return value is not
                // checked, so if the query fails the values stored earlier decide the branch.
                CheckClassDevice();
                // These five classes are all the ones CheckClassDevice assigns; any other stored
                // value reaches the Device not known message.
                if ((DeviceMode == MainWindow.DeviceMode.APPLICATION) &&
                    ((DeviceClass == MainWindow.DeviceClass.JUNO) || 
                     (DeviceClass == MainWindow.DeviceClass.EA1) ||
                     (DeviceClass == MainWindow.DeviceClass.WFA) ||
                     (DeviceClass == MainWindow.DeviceClass.WFM) ||
                     (DeviceClass == MainWindow.DeviceClass.UAE)))
                {
                    // On success of DL 777 the connection is closed with SensorDisconnect(false)
                    // right away and true is returned.
                    if (SendCommand("DL 777", "*"))
                    {
                        SensorDisconnect(false);                            
                        return true;
                    }
                    else
                    {
                        GlobalFunctions.MessagePopUp("Can't start boot mode", ref SensorBufferFile, this.Text);
                        return false;
                    }
                }
                else if (DeviceMode == MainWindow.DeviceMode.BOOT)
                {
                    // Already in boot mode: nothing is sent.
                    return true;
                }
                else
                {
                    GlobalFunctions.MessagePopUp("Device not known", ref SensorBufferFile, this.Text);
                    return false;
                }
            }
            catch
            {
                // Any exception from the query, the command or the disconnect is reported as false
                // without a message.
                return false;
            }
           
        }
    
        /// <summary>
        /// Checks if interface is present.
        /// </summary>
        /// <returns><c>true</c>, if if interface is present <c>false</c> otherwise.</returns>
        public bool CheckIfInterfacePresent()
        {
            // Serial links count as present when the port name is among the ports currently
            // listed, and Ethernet ones when a ping to the address succeeds; any other connection
            // type is assumed present.
            if (TypeOfConnection == ConnectionType.RS232_USB)
            {
                string[] ports = ComPortClassFunctions.PresentComPortNames();
                return ports.Contains(DeviceInterfaceAddress);
            }
            else if (TypeOfConnection == ConnectionType.EthernetTelnet)
            {
               return GlobalFunctions.CheckConnectionsPing(DeviceInterfaceAddress);
            }

            return true;
        }

        /**
         * It opens the "About" window for the user when clcking on about button
         * */
        private void MyAboutMenu_Click(object sender, System.EventArgs e)
        {

            // Shown modeless, with this window passed in.
            AboutMainWindow about = new AboutMainWindow(this);
            about.Show();
        }

        private void MyHelpFile_Click(object sender, EventArgs e)
        {
            MainWindow.OpenHelpFile();
        }

        #endregion

        #region Telnet functions

        /// <summary>
        /// Echo control applies to Telnet only; on a serial link nothing is sent. The button
        /// caption and TelnetEchoEnFlag change only when SendCommand reports success, so after a
        /// failure the flag keeps the old state and the next click requests the same change again.
        /// </summary>
        public void TelnetEchoEnable(bool act)
        {
            if (TypeOfConnection == ConnectionType.RS232_USB)
                return;
            string sendText = act ? "EE 1" : "EE 0";
            if (SendCommand(sendText,""))
            {
                EchoButton.Text = act ? "Echo Off" : "Echo On";
                TelnetEchoEnFlag = act;
            }
        }

        private void EchoButton_Click(object sender, EventArgs e)
        {
            TelnetEchoEnable(!TelnetEchoEnFlag);
        }


        private void TestCommandButton_Click(object sender, EventArgs e)
        {
            // VE is sent twice in a row and both results are ignored.
            SendCommand("VE", "*");
            SendCommand("VE", "*");
        }
        

        private void SimulFreqButton_Click(object sender, EventArgs e)
        {
            // The text box content is appended to XZ$TT as typed, with no reply expected.
            SendCommand("XZ$TT " + SimulFreqTextBox.Text, "");
        }

        /// <summary>
        /// Polls HP until it succeeds, with no delay between polls. chg is tested before it is
        /// incremented, so the twelfth failed poll triggers one last HP with the third argument
        /// true, after which the method returns without reporting anything.
        /// </summary>
        private void WaitChangesEnd()
        {
            int chg=0;
            while (!SendCommand("HP", "*", false))
            {
                if (chg++ > 10)
                {
                    SendCommand("HP", "*", true);
                    return;
                }
            }

        }

        

        

        /// <summary>
        /// Attached to both SelectedIndexChanged and Leave, so leaving the box also resends the
        /// choice. In LOW_FREQ_POWER mode the change goes to ChangeFreqForLowFreqPowerMode instead
        /// of PL.
        /// </summary>
        private void PulseWidthIndexChanged(object sender, EventArgs e)
        {
            if ( currentSensor.ExtraMode == GlobalFunctions.SpecialMode.LOW_FREQ_POWER)
            {
                ChangeFreqForLowFreqPowerMode();
            }
            else
            {
                // The device counts pulse widths from 1 while the combo counts from 0, so item 0
                // is sent as PL 1.
                this.ChangePulseWidth(PulseWidthComboBox.SelectedIndex + 1);

            }
         }

        /// <summary>
        /// On a failed PL it returns false before waiting, so statistics and displayed settings
        /// stay as they were. After success it waits on HP, resets statistics and rereads the
        /// sensor settings, in that order.
        /// </summary>
        private bool ChangePulseWidth(int newIndex)
        {            
 
            if (!SendCommand("PL " + newIndex.ToString(), "*"))
            {              
                return false;
            }
            WaitChangesEnd();
            ResetStatistictValue();
            ReadSettingAndUpdateGUI();
            return true;

        }

        private bool ReadPulseWidth()
        {
            string s;            
            string[] a = new string[10];
            int i = 1;

            // Auto range is turned off, and both combo handlers are detached so that filling the
            // list and setting SelectedIndex below does not send PL back to the device.
            currentSensor.AUTO_RangeEn = false;
            //unsubscribe because change by user defenition
            PulseWidthComboBox.SelectedIndexChanged -=
                new EventHandler(this.PulseWidthIndexChanged);
            PulseWidthComboBox.Leave -=
                new EventHandler(this.PulseWidthIndexChanged);

            // Text after the first '*' is trimmed; its first space-separated token is the current
            // 1-based index and the rest, with double spaces collapsed, become the item labels.
            // For a reply like *2 a b c the items are a, b, c and item index 1 is selected. A
            // reply with no space after the index, a non-numeric index or an index outside the
            // list throws and returns false.
            if (SendCommand("PL", "*", out s))
            {
                try
                {
                    int idx = s.IndexOf('*');
                    s = s.Substring(idx + 1);
                    s = s.Trim();
                    idx = s.IndexOf(' ');
                    i = Convert.ToInt32((s.Substring(0, idx)).Trim());
                    s = s.Substring(idx + 1);
                    s = GlobalFunctions.RemoveDoubleSpaces(s);
                    a = s.Split(' ');
                    PulseWidthComboBox.Items.Clear();
                    PulseWidthComboBox.Items.AddRange(a);
                    PulseWidthComboBox.SelectedIndex = i-1;
                    PulseWidthGroupBox.Visible = true;
                }
                catch
                {
                    // On this path, as on a failed PL, the handlers are not reattached and the
                    // group box visibility is not changed.
                    return false;
                }
                // Handlers come back only after the combo is filled, so later user changes again
                // reach PulseWidthIndexChanged.
                PulseWidthComboBox.SelectedIndexChanged +=
                    new EventHandler(this.PulseWidthIndexChanged);
                PulseWidthComboBox.Leave +=
                    new EventHandler(this.PulseWidthIndexChanged);

                return true;
            }
            return false;

        }
        /// <summary>
        /// Properties are reread every time; the threshold is read only when the unit is energy.
        /// </summary>
        private void ReadSettingAndUpdateGUI()
        {  
            GetSensorProperties();
            if (currentSensor.CurrentUnit == GlobalFunctions.MeasurementUnit.ENERGY)
            {               
                ReadThreshold();               
            }
                     

        }

        /// <summary>
        /// The caption is chosen from the flag before it is toggled, then TestSpeedProc runs with
        /// the new value. A second click arrives through Application.DoEvents inside the running
        /// loop: it clears the flag, its own TestSpeedProc call does nothing, and the outer loop
        /// then ends and closes the window.
        /// </summary>
        private void TestSpeedButton_Click(object sender, EventArgs e)
        {
            TestSpeedButton.Text = TestSpeedFlag ? "Test Speed Stop" : "Test Speed Start";
            TestSpeedFlag = !TestSpeedFlag;
            TestSpeedProc();
        }

        /// <summary>
        /// Measures the Telnet receive rate in characters per second while TestSpeedFlag is true,
        /// after stopping measurement. The loop busy-polls the Telnet parser and pumps UI events on
        /// each turn.
        /// </summary>
        private void TestSpeedProc()
        {
            StringBuilder telnetBuffer = new StringBuilder();
            if (TestSpeedFlag)
            {
                StopMeasurementFunc();
                SpeedTestWindow = new Form();
                SpeedTestWindow.StartPosition = FormStartPosition.Manual;
                SpeedTestWindow.Location = new Point(Location.X + Size.Width / 3, Location.Y + Size.Height / 3);
                Size sz = new Size(100, 100);
                SpeedTestWindow.Size = sz;
                SpeedTestWindow.AutoSize = true;                
                SpeedTestWindow.ControlBox=false;

                SpeedTestWindow.Show();
                OnLneTestSpeedMessage = new Label();
                OnLneTestSpeedMessage.TextAlign = ContentAlignment.MiddleCenter;
                SpeedTestWindow.Controls.Add(OnLneTestSpeedMessage);
                // Placeholder text until the first rate is shown.
                OnLneTestSpeedMessage.Text = ("XXXXXX");
                OnLneTestSpeedMessage.Font = new Font("Microsoft Sans Serif", 14.0f);
                OnLneTestSpeedMessage.Location = new Point(1, 1);
                OnLneTestSpeedMessage.AutoSize = true;
                OnLneTestSpeedMessage.Show();

                
                // CountFlag false means waiting for a first chunk to open a window; numOfChar is a
                // field holding the character count of the open window.
                bool CountFlag = false ;
                DateTime dtEnd = DateTime.Now, dtStart = DateTime.Now;
                int currentNumOfChar;
                while (TestSpeedFlag)
                {
                    Application.DoEvents();
                    TelnetConn.ParseTelnet(telnetBuffer);
                    currentNumOfChar = telnetBuffer.Length;
                    if (!CountFlag)
                    {
                        if (currentNumOfChar > 0)
                        {                           
                            // The first chunk's arrival starts the window and its characters are
                            // counted, with dtEnd equal to dtStart until another chunk arrives.
                            dtEnd = dtStart = DateTime.Now;                            
                            numOfChar = currentNumOfChar;
                            currentNumOfChar = 0;
                            telnetBuffer.Clear();                            
                            CountFlag = true;
                         }
                        
                    }
                    else
                    {
                        if (currentNumOfChar > 0)
                        {
                            dtEnd = DateTime.Now;
                            numOfChar += currentNumOfChar;
                            currentNumOfChar = 0;
                            telnetBuffer.Clear();
                        }
                        // A window closes more than 3 seconds after its first chunk. A rate is
                        // shown only if a later chunk moved dtEnd, using the span between first
                        // and last chunk: 3000 characters over 2500 ms give 1200.00000. A window
                        // with only one chunk shows nothing.
                        double deltaSec = System.DateTime.Now.Subtract(dtStart).TotalSeconds;
                        if (deltaSec > 3.0)
                        {
                            if ((dtEnd != dtStart)&&(numOfChar > 0))
                            {
                                double deltatime = dtEnd.Subtract(dtStart).TotalMilliseconds;
                                double comSpeed = numOfChar * 1000.0 / deltatime;
                                OnLneTestSpeedMessage.Text = comSpeed.ToString("0.00000");
                            }
                            // Counters are reset and the next chunk opens a new window, so each
                            // displayed value covers one window.
                            numOfChar = 0;
                            CountFlag = false;
                            currentNumOfChar = 0;
                            telnetBuffer.Clear();
                        }
                    }

                }
                // Reached once the flag is cleared.
                SpeedTestWindow.Close();
            }
        }

       
        #endregion

        #region Continuos send modes

        /// <summary>
        /// Each of the four buttons passes one mode and ignores the result.
        /// </summary>
        private void StartCS_mode3_Button_Click(object sender, EventArgs e)
        {
            PyroC_CS_modeSet(ContinuousSendMode.PYRO_FULL_ASCII);
        }

        private void StartCS_mode2_Button_Click(object sender, EventArgs e)
        {
            PyroC_CS_modeSet(ContinuousSendMode.REGULAR_ASCII);
        }

        private void StartCS_mode4_Button_Click(object sender, EventArgs e)
        {
            PyroC_CS_modeSet(ContinuousSendMode.PYRO_BINARY_CALC);
        }
        private void StartCS_mode6_Button_Click(object sender, EventArgs e)
        {
            PyroC_CS_modeSet(ContinuousSendMode.PYRO_BINARY_ADC_RAW);
        }

        
        private bool PyroC_CS_modeSet(ContinuousSendMode mode)
        {
            // Only a PY sensor on Ethernet in application firmware is changed; otherwise nothing
            // is sent and true is returned.
            if ((currentSensor.Type == SensorType.PY) &&
                (TypeOfConnection == ConnectionType.EthernetTelnet) &&                
                (DeviceMode == MainWindow.DeviceMode.APPLICATION))
            {
                // HS 2 must succeed before CS is sent, and the CS argument is the enum's numeric
                // value. If CS then fails, false is returned and HS 2 is not undone.
                if (SendCommand("HS 2", "*"))
                {
                    string ans;
                    if (SendCommand("CS " + ((int)mode).ToString(), "*", out ans))
                    {
                        // The mode is stored and the extra data fields cleared only after CS
                        // succeeds; AdditionalData3 visibility follows the form's Enabled
                        // property.
                        currentSensor.CS_Mode = mode;
                        AdditionalData1.Text = "";
                        AdditionalData1.Visible = true;
                        AdditionalData3.Visible = Enabled;
                        AdditionalData3.Text = "";
                        if (SensorDataFileCSV != null)
                        {
                            // When a CSV file is open, a timestamped line names the new mode with
                            // underscores shown as spaces, followed by that mode's column header,
                            // so the rows after it match the new layout.
                            SensorDataFileCSV.WriteLine(System.DateTime.Now.ToString("dd/MM/yy HH:mm:ss") + ",Change Continuous Mode: " + mode.ToString().Replace('_', ' '));
                            switch (mode)
                            {
                                case ContinuousSendMode.PYRO_BINARY_CALC:
                                    SensorDataFileCSV.WriteLine("Time(uS),Value,Unit");
                                    break;
                                case ContinuousSendMode.PYRO_BINARY_ADC_RAW:
                                    SensorDataFileCSV.WriteLine("Index,Time(uS),Value,Unit");
                                    break;
                                case ContinuousSendMode.REGULAR_ASCII:
                                case ContinuousSendMode.PYRO_FULL_ASCII:
                                    SensorDataFileCSV.WriteLine("Time(s),Value,Unit");
                                    break;
                            }
                        }

                        return true;
                    }
                }
                return false;
            }
            return true;
        }

        #endregion

    }

}
