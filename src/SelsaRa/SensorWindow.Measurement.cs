/*
 * Runs the sensor window's measurement side: it rotates and opens per-device log files, connects
 * over Telnet or a COM port, and drives a timer-ticked state machine that reconnects, checks the
 * device and polls power or energy readings. StartMeasurement_SM is the single tick handler. Each
 * state stops the timer, does its work and re-arms it through MeasurementTimerAct, and the power
 * and energy procedures reschedule themselves only while CheckLinkConnectionStatus holds. Each
 * reading flows through PrepareAndPrintData, which parses the reply, charts it, writes CSV lines
 * and stores it in circular statistics arrays; PrintCurrentValueAndStaticsticData then formats the
 * label and statistics. A separate timer flushes the open writers every two seconds.
 */
using System;
using System.Linq;
using System.Security.AccessControl;
using System.Text;
using System.Windows.Forms;
using System.IO;
using ZedGraph;


namespace SelsaRa
{
    public partial class SensorWindow : Form
    {

        /// <summary>
        /// Builds a base name from a SelsaRa subfolder of the user's Personal folder plus the
        /// device address with dots turned to underscores, so an address a.b.c gives ADR_a_b_c. It
        /// rotates the .log, .csv and Debug.csv histories through GF.DoBackupFile and opens fresh
        /// writers on the base names. It returns false after a popup if any step fails. On success
        /// it starts the flush timer, so it must run before the writers are used.
        /// </summary>
        bool PrepareBufferFilesAndBeckupOld()
        {
            bool ErrFlag = false;
            string fileHeader = "";
            string globalFile = "";

            try
            {
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "SelsaRa");

                if (!Directory.Exists(path))
                {
                    // If building the security object or creating the directory with it throws,
                    // the catch falls back to a plain CreateDirectory.
                    try
                    {
                        DirectorySecurity directorySecurity = new DirectorySecurity(path, AccessControlSections.All);
                        // Create a directory with specific Directory Security. 
                        Directory.CreateDirectory(path, directorySecurity);

                    }
                    catch
                    {
                        Directory.CreateDirectory(path);
                    }
                }
                fileHeader = "ADR_" + DeviceInterfaceAddress.Replace('.', '_');
                globalFile = Path.Combine(path, fileHeader);

            }
            catch
            {
                // A failure here leaves globalFile empty, and the !ErrFlag test then skips all
                // three rotations below.
                ErrFlag = true;
            }
            // Pairs run from _9→_10 down to the base .log→_1, oldest first, so each numbered name
            // is handed on before the next-newer file takes it. && stops at the first call
            // returning false, and the else sets ErrFlag.
            if ((!ErrFlag) && (GF.DoBackupFile(globalFile + "_9.log", globalFile + "_10.log"))
                && (GF.DoBackupFile(globalFile + "_8.log", globalFile + "_9.log"))
                && (GF.DoBackupFile(globalFile + "_7.log", globalFile + "_8.log"))
                && (GF.DoBackupFile(globalFile + "_6.log", globalFile + "_7.log"))
                && (GF.DoBackupFile(globalFile + "_5.log", globalFile + "_6.log"))
                && (GF.DoBackupFile(globalFile + "_4.log", globalFile + "_5.log"))
                && (GF.DoBackupFile(globalFile + "_3.log", globalFile + "_4.log"))
                && (GF.DoBackupFile(globalFile + "_2.log", globalFile + "_3.log"))
                && (GF.DoBackupFile(globalFile + "_1.log", globalFile + "_2.log"))
                && (GF.DoBackupFile(globalFile + ".log", globalFile + "_1.log")))
            {
                SensorBufferFile = new StreamWriter(globalFile + ".log", false, Encoding.Default);
            }
            else ErrFlag = true;
            //---------------------------------------------------------------------------
            if ((!ErrFlag) && (GF.DoBackupFile(globalFile + "_9.csv", globalFile + "_10.csv"))
                && (GF.DoBackupFile(globalFile + "_8.csv", globalFile + "_9.csv"))
                && (GF.DoBackupFile(globalFile + "_7.csv", globalFile + "_8.csv"))
                && (GF.DoBackupFile(globalFile + "_6.csv", globalFile + "_7.csv"))
                && (GF.DoBackupFile(globalFile + "_5.csv", globalFile + "_6.csv"))
                && (GF.DoBackupFile(globalFile + "_4.csv", globalFile + "_5.csv"))
                && (GF.DoBackupFile(globalFile + "_3.csv", globalFile + "_4.csv"))
                && (GF.DoBackupFile(globalFile + "_2.csv", globalFile + "_3.csv"))
                && (GF.DoBackupFile(globalFile + "_1.csv", globalFile + "_2.csv"))
                && (GF.DoBackupFile(globalFile + ".csv", globalFile + "_1.csv")))
            {
                SensorDataFileCSV = new StreamWriter(globalFile + ".csv", false, Encoding.Default);
            }
            else ErrFlag = true;
            //---------------------------------------------------------------------------
            if ((!ErrFlag) && (GF.DoBackupFile(globalFile + "Debug_9.csv", globalFile + "Debug_10.csv"))
                && (GF.DoBackupFile(globalFile + "Debug_8.csv", globalFile + "Debug_9.csv"))
                && (GF.DoBackupFile(globalFile + "Debug_7.csv", globalFile + "Debug_8.csv"))
                && (GF.DoBackupFile(globalFile + "Debug_6.csv", globalFile + "Debug_7.csv"))
                && (GF.DoBackupFile(globalFile + "Debug_5.csv", globalFile + "Debug_6.csv"))
                && (GF.DoBackupFile(globalFile + "Debug_4.csv", globalFile + "Debug_5.csv"))
                && (GF.DoBackupFile(globalFile + "Debug_3.csv", globalFile + "Debug_4.csv"))
                && (GF.DoBackupFile(globalFile + "Debug_2.csv", globalFile + "Debug_3.csv"))
                && (GF.DoBackupFile(globalFile + "Debug_1.csv", globalFile + "Debug_2.csv"))
                && (GF.DoBackupFile(globalFile + "Debug.csv", globalFile + "Debug_1.csv")))
            {
                DebugDataFileCSV = new StreamWriter(globalFile + "Debug.csv", false, Encoding.Default);
            }
            else ErrFlag = true;
            //---------------------------------------------------------------------------

            if (ErrFlag)
            {
                // Reports the failure, passing the log writer by ref. The caller gets false, and
                // no flush timer is started.
                GlobalFunctions.MessagePopUp("Failed to open log file! (file read only or busy)", ref SensorBufferFile, this.Text);

                return false;
            }
            // Buffered lines are written out every two seconds rather than only when the writers'
            // buffers fill.
            TimerFileFlush.Interval = 2000;
            TimerFileFlush.Tick += TimerFileFlushEvent;
            TimerFileFlush.Start();

            return true;
        }

        /// <summary>
        /// The null checks cover writers that were never opened. The Telnet log is flushed only for
        /// Telnet connections.
        /// </summary>
        void TimerFileFlushEvent(Object sender, EventArgs e)
        {
            if (SensorDataFileCSV != null) 
                SensorDataFileCSV.Flush();
            if (DebugDataFileCSV != null) 
                DebugDataFileCSV.Flush();
            if (SensorBufferFile != null) 
                SensorBufferFile.Flush();
            if (TypeOfConnection == ConnectionType.EthernetTelnet)
                TelnetConn.TelnetLogFileFlush();
        }
 
        //=========================================================================
        public bool StartConnection()
        {
            // Connects with error messages enabled for the COM path.
            return StartConnection(true);
        }
        //=========================================================================
        public bool StartConnection(bool ErrMesEn)
        {
            // Telnet reports success through the constructor's out parameter, and the COM path
            // through ComPortEnable's return value. ErrMesEn reaches only the COM path, and any
            // other connection type returns false.
            bool TypeConnectOK = false;
            if (TypeOfConnection == ConnectionType.EthernetTelnet)
                TelnetConn = new TelnetConnection(DeviceInterfaceAddress, DevicePortNumberIP_Telnet, out TypeConnectOK,this);
            else if (TypeOfConnection == ConnectionType.RS232_USB)
            {
                TypeConnectOK=ComPortConn.ComPortEnable(DeviceInterfaceAddress, true, ErrMesEn);
            }
            return TypeConnectOK;
        }


        //======================================================================
        bool ReadSensorProperty()
        {
            // Reads the device's identity and settings and shapes the UI for application or boot
            // mode. It returns false only when head information or sensor properties can't be
            // read. A NO_HEAD sensor returns true with the setup and statistics controls left as
            // they were.
            CheckClassDevice();

            if (DeviceMode == MainWindow.DeviceMode.APPLICATION)
            {
                if (!ReadHeadInformation())
                {
                    GlobalFunctions.MessagePopUp("Read Head Information Error!", ref SensorBufferFile, this.Text);
                    return false;
                }
                if (currentSensor.Type == SensorWindow.SensorType.NO_HEAD) 
                {
                    return true;
                }
                if (!GetSensorProperties())
                {
                    return false;
                }
                // Shows a zero placeholder with the unit suffix before the first reading arrives.
                MeasurementValueLabel.Text = "0.000" + GlobalFunctions.CurrentUnitsSuffix(currentSensor.CurrentUnit);
                SetupGroupBox.Visible = true;
                SaveStartUpButton.Visible = true;
                StatisticGroupBox.Visible = true;
            }
            else
            {
                // In boot mode measurement and zeroing are disabled, but the setup and device
                // menus stay usable. The about text carries the serial number and the firmware
                // version to two decimals.
                Setup_ToolStripMenuItem.Enabled = true;
                deviceToolStripMenuItem.Enabled = true;
                Zeroing_ToolStripMenuItem.Enabled = false;
                AboutText = "Boot Mode Device (S/N:" + ReadUserDeviceSerialN() + ") (F/W:" + DeviceVersion.ToString("0.00") + ") \n\rAddress: " + DeviceInterfaceAddress;
                SetCaptionString();
                StartStopButton.Enabled = false;
                MeasurementValueLabel.Text = "--";
                StatisticGroupBox.Visible = false;
                SetupGroupBox.Visible = false;
            }

            return true;
        }

        //======================================================================

        void MeasurementTimerAct(bool ENABLE, int Interval)
        {
            // This is the single point that arms or stops the measurement tick. Removing the
            // handler first means this method attaches it at most once, however often it is
            // called. When disabling, the timer stops and Interval is left untouched, so a 0
            // argument is never applied as a period.
            TimerStartMeasuremen.Tick -= StartMeasurement_Event;
            TimerStartMeasuremen.Enabled = ENABLE;
            if (TimerStartMeasuremen.Enabled)
            {
                TimerStartMeasuremen.Interval = Interval;
                TimerStartMeasuremen.Tick += StartMeasurement_Event;
            }
        }
        //======================================================================
        void PrintCurrentValueAndStaticsticData(double ExponentFactor, bool StatisticEn)
        {
            // Formats the reading just stored at StatisticArrayPointer and, when StatisticEn is
            // set, refreshes the statistics labels, then advances the circular pointer. With
            // StatisticEn false it returns before advancing, so the next reading overwrites the
            // same slot.
            double Val = StatisticCurrentValueArray[StatisticArrayPointer];
            switch (currentSensor.ExtraMode)
            {
                case GlobalFunctions.SpecialMode.LOW_FREQ_POWER:
                    DisplayDigits = 6;
                    break;
                // WFM mode picks digits with hysteresis. Dropping to fewer digits needs 100000 or
                // 10000, but coming back needs a fall below 95000 or 9500. For example, 97000
                // keeps 3 digits if already at 3, but coming from 4 or 5 digits it shows 4.
                case GlobalFunctions.SpecialMode.WFM_Mode:
                    if ((Val >= 100000) || ((DisplayDigits == 3) && (Val >= 95000))) DisplayDigits = 3;
                    else if ((Val >= 10000) || ((DisplayDigits == 4) && (Val >= 9500))) DisplayDigits = 4;
                    else                                                          DisplayDigits = 5;
                    break;
                case GlobalFunctions.SpecialMode.REGULAR:
                    DisplayDigits = 3;
                    break;
                default:
                    DisplayDigits = 3;
                    break;
            }
            DateTime now = DateTime.Now;
            // The value label is rewritten at most once per MeasuringUdateTimeMs even when
            // readings arrive faster. The statistics below use their own StatisticOldTime.
            double Interval = now.Subtract(MeasuringOldTime).TotalMilliseconds;
            if (Interval >= MeasuringUdateTimeMs)
            {
                MeasuringOldTime = now;
                
                MeasurementValueLabel.Text = GlobalFunctions.EngineeringFormat(Val, ExponentFactor, DisplayDigits) + GlobalFunctions.CurrentUnitsSuffix(currentSensor.CurrentUnit);
            }
            if (StatisticEn == false) return;
            GlobalFunctions.StatisticStruct StatisticPrintOfchosenTime;

            StatisticPrintOfchosenTime.STDev = 0;
            StatisticPrintOfchosenTime.Average = 0;
            StatisticPrintOfchosenTime.Maximum = 0;
            StatisticPrintOfchosenTime.Minimum = 0;

            // Mean sample step in microseconds over non-zero entries only, so empty slots of a
            // partly filled array don't pull the mean down. For example, steps 1000, 1000 and 0
            // give 2000 / 2 = 1000 µs.
            double Sum = StatisticTime_us_StepsArray.Sum();
            double CountIfNZ = StatisticTime_us_StepsArray.Count(i =>( i != 0));
            double StepTime_us = Sum / CountIfNZ;

            // The combo box holds a window in seconds, turned into milliseconds: "5" gives 5000.
            // Text with a space gives 0, which is passed on as is. Non-numbers and values outside
            // 1..3600 seconds pop a message and reset to 1 second (1000).
            int ForSTDevNumOfSamples = 1000;
            if(StatisticTimeChoiceComboBox.Text.Contains(" "))
                ForSTDevNumOfSamples=0;
            else
            {
                Boolean err=false;
                try { ForSTDevNumOfSamples = 1000*Convert.ToInt32(StatisticTimeChoiceComboBox.Text);}
                catch { err=true; }
                if((ForSTDevNumOfSamples < 1000)||(ForSTDevNumOfSamples > 3600000))
                {
                    err=true;
                }
                if(err==true)
                {
                    GlobalFunctions.MessagePopUp("Invalid value for average over time (allowed values: whole numbers from 1 to 3600)", ref SensorBufferFile, this.Text);
                    StatisticTimeChoiceComboBox.Text="1";
                    ForSTDevNumOfSamples=1000;
                }
            }
            // Statistics are recomputed at most once per StatisticUdateTimeMs over the circular
            // value array, using the mean step time and window computed above.
            Interval = now.Subtract(StatisticOldTime).TotalMilliseconds;
            if (Interval >= StatisticUdateTimeMs)
            {
                StatisticOldTime = now;
                StatisticPrintOfchosenTime = GlobalFunctions.StatisticCalculation(StatisticCurrentValueArray, StepTime_us, StatisticArrayPointer, ForSTDevNumOfSamples);
                // Standard deviation is formatted with exponent factor 0, while average, maximum
                // and minimum use the reading's own exponent.
                string TempStr = GlobalFunctions.EngineeringFormat(StatisticPrintOfchosenTime.STDev, 0);
                STDevPrintLabel.Text = TempStr + GlobalFunctions.CurrentUnitsSuffix(currentSensor.CurrentUnit);
                TempStr = GlobalFunctions.EngineeringFormat(StatisticPrintOfchosenTime.Average, ExponentFactor);
                AveragePrintLabel.Text = TempStr + GlobalFunctions.CurrentUnitsSuffix(currentSensor.CurrentUnit);
                TempStr = GlobalFunctions.EngineeringFormat(StatisticPrintOfchosenTime.Maximum, ExponentFactor);
                MaximumPrintLabel.Text = TempStr + GlobalFunctions.CurrentUnitsSuffix(currentSensor.CurrentUnit);
                TempStr = GlobalFunctions.EngineeringFormat(StatisticPrintOfchosenTime.Minimum, ExponentFactor);
                MinimumPrintLabel.Text = TempStr + GlobalFunctions.CurrentUnitsSuffix(currentSensor.CurrentUnit);
            }
            // Wraps to 0 after the last index, which makes StatisticCurrentValueArray and
            // StatisticTime_us_StepsArray a ring of MAXIMUM_LENGTH_FOR_STATISTIC_ARRAY samples.
            StatisticArrayPointer = StatisticArrayPointer < MAXIMUM_LENGTH_FOR_STATISTIC_ARRAY - 1 ? StatisticArrayPointer + 1 : 0;
        }
        //======================================================================


        public void InformationPopMessageStart(string mess, Boolean ON_OFF)
        {
            // Shows (ON_OFF true) or closes (false) a red bold notice in a separate small form.
            // InformationPopMessageAct keeps a single notice: a second show is ignored, and
            // closing without an open notice does nothing.
            if (ON_OFF)
            {
                if (InformationPopMessageAct) return;
                InformationPopMessageAct = true;
                Label lb = new Label();
                lb.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Bold); 
                lb.ForeColor = System.Drawing.Color.Red;
                lb.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
                lb.Visible = true;
                lb.Text = mess;
                lb.AutoSize = true;
                lb.Show();
                InformationPopMessage = new Form();
                InformationPopMessage.StartPosition = FormStartPosition.Manual;
                // Places the form's top-left corner at the centre of this window.
                InformationPopMessage.Location = new System.Drawing.Point(this.Location.X + (this.Size.Width/2), this.Location.Y + (this.Size.Height/2));
                InformationPopMessage.ControlBox =false;
                InformationPopMessage.Controls.Add(lb);
                // Starting at 1×1 with AutoSize lets the form grow to fit the auto-sized label.
                InformationPopMessage.Size = new System.Drawing.Size(1, 1); 
 
                InformationPopMessage.AutoSize = true;
                InformationPopMessage.Show();
            }
            else
            {
                if (InformationPopMessageAct)
                {
                    InformationPopMessage.Close();
                    InformationPopMessageAct = false;
                }
            }
        }
        //======================================================================
        void StartMeasurement_Event(Object sender, EventArgs e)
        {
            // Tick handler, attached only through MeasurementTimerAct.
            StartMeasurement_SM();
        }

        //======================================================================
        void StartMeasurement_SM()
        {
            // Delay for reconnect steps: 500 ms on Telnet, 1000 ms otherwise. It is also the retry
            // delay for the pyro continuous-send command below, and is set to 0 before the power
            // read.
            int LongInterval = (TypeOfConnection==ConnectionType.EthernetTelnet)?500:1000;
            // The state machine is keyed by ConnectState. Each named state stops the timer first,
            // so no tick re-enters while it talks to the device or shows a dialog, and re-arms it
            // where a next step follows. Reconnect goes StartReconnect, then TryAutoReconnect,
            // then whatever ReconnectProcedure returns.
            switch (ConnectState)
            {
                case RenewConnectiontSate.IDLE:
                    MeasurementTimerAct(false, 0);
                    InformationPopMessageStart("", false);
                    break;

                case RenewConnectiontSate.StartReconnect:
                    if (SensorBufferFile != null)
                    { SensorBufferFile.Write(GlobalFunctions.DateTimeString() + "Try Reconnect"); }
                    MeasurementTimerAct(false, 0);
                    // Remembers whether the device was measuring, so CheckDevice can resume
                    // measurement after a successful reconnect.
                    StateBeforeReconnect = deviceSt;
                    ConnectState = RenewConnectiontSate.TryAutoReconnect;
                    InformationPopMessageStart("Connection problem,\ntry reconnect", true);
                    MeasurementTimerAct(true, LongInterval);
                    break;

                case RenewConnectiontSate.TryAutoReconnect:
                    MeasurementTimerAct(false, 0);
                    // Drops the old link before ReconnectProcedure, whose returned state decides
                    // the next tick.
                    SensorDisconnect(true);
                    ConnectState = ReconnectProcedure();
                    MeasurementTimerAct(true, LongInterval);
                    break;

                case RenewConnectiontSate.UserAskReconnect:
                    MeasurementTimerAct(false, 0);
                    // The modal box blocks this tick, and the timer was stopped just before, so no
                    // tick runs meanwhile. Retry goes back to auto reconnect, Abort closes the
                    // window, and any other answer goes to IDLE, each 1 ms later.
                    DialogResult result = MessageBox.Show("Lost connection : " + DeviceInterfaceAddress,
                        "Lost connection " + DeviceInterfaceAddress,
                        MessageBoxButtons.AbortRetryIgnore,
                        MessageBoxIcon.Warning,
                        MessageBoxDefaultButton.Button1);

                    if (result == DialogResult.Retry)
                    {
                        MeasurementTimerAct(true, 1);
                        ConnectState = RenewConnectiontSate.TryAutoReconnect;
                    }
                    else if (result == DialogResult.Abort)
                    {
                        MeasurementTimerAct(true, 1);
                        ConnectState = RenewConnectiontSate.CloseSensorWindow;
                    }
                    else
                    {
                        MeasurementTimerAct(true, 1);
                        ConnectState = RenewConnectiontSate.IDLE;
                    }

                    break;

                case RenewConnectiontSate.CheckDevice:
                    MeasurementTimerAct(false, 0);
                    // For EA1-class devices DeviceSN is compared instead of the head serial.
                    // Clearing the head serial before ReadHeadInformation means tempSN2 holds only
                    // what this read sets. A mismatch closes the window unless the earlier serial
                    // was 0.
                    Int64 tempSN = currentSensor.SerialNumber;
                    if (DeviceClass == MainWindow.DeviceClass.EA1)
                        tempSN = DeviceSN;
                    currentSensor.SerialNumber = 0;
                    ReadHeadInformation();
                    Int64 tempSN2 = currentSensor.SerialNumber;
                    if (DeviceClass == MainWindow.DeviceClass.EA1)
                        tempSN2 = DeviceSN;
                    if ((tempSN != tempSN2) && (tempSN != 0))
                    {
                        if (SensorBufferFile != null)
                        { SensorBufferFile.Write(GlobalFunctions.DateTimeString() + "Wrong device ,close sensor window"); }
                        ConnectState = RenewConnectiontSate.CloseSensorWindow;
                    }
                    else
                    {
                        if (SensorBufferFile != null)
                        { SensorBufferFile.Write(GlobalFunctions.DateTimeString() + "Reconnect ended "); }
                        // A failed property read also closes the window. Success resumes
                        // measurement only if the device was measuring before the reconnect
                        // started.
                        if (ReadSensorProperty())
                        {
                            ConnectState = RenewConnectiontSate.ConnectionEnable;
                            if (StateBeforeReconnect == DeviceState.Measurement)
                            {
                                StartMeasurementFunc();
                            }
                        }
                        else ConnectState = RenewConnectiontSate.CloseSensorWindow;
                    }
                    MeasurementTimerAct(true, 1);
                    break;

                case RenewConnectiontSate.CloseSensorWindow:
                    MeasurementTimerAct(false, 0);
                    if (SensorBufferFile != null)
                    { SensorBufferFile.Write(GlobalFunctions.DateTimeString() + "Reconnect failed, close sensor window"); }
                    InformationPopMessageStart("", false);
                    SensorDisconnect(false);
                    NeedRestartSensorWindows = false;
                    Close();


                    break;

                case RenewConnectiontSate.ConnectionEnable:
                    // This is the normal running state. The timer is stopped here and re-armed by
                    // the read procedure itself, which does so only while
                    // CheckLinkConnectionStatus returns true. Units other than power, amps, raw
                    // and energy leave it stopped.
                    MeasurementTimerAct(false, 0);
                    InformationPopMessageStart("", false);
                    switch (deviceSt)
                    {
                        case DeviceState.FirmwareUpgrade:
                            // Restarts the firmware upgrade state machine from its need-upgrade
                            // check.
                            FUC.UpgradeState = FirmwarUpgradeClass.FirmwarUpgradeState.CHECK_IF_NEED_UPGRADE;
                            FUC.FirmwarUpgradeStateMachine(true);
                            break;


                        case DeviceState.Measurement:
                            if (currentSensor.CurrentUnit == GlobalFunctions.MeasurementUnit.POWER || currentSensor.CurrentUnit == GlobalFunctions.MeasurementUnit.AMPS ||
                                currentSensor.CurrentUnit == GlobalFunctions.MeasurementUnit.RAW)
                            {
                                // Interval 0 reaches only the disabling call at the start of the
                                // procedure, so it never sets a timer period.
                                LongInterval = 0;
                                ReadMeasurementPowerProcedure(LongInterval);
                            }
                            else if (currentSensor.CurrentUnit == GlobalFunctions.MeasurementUnit.ENERGY)
                            {
                                if (currentSensor.Type != SensorType.PY)
                                {
                                    ReadMeasurementEnergyThermoProcedure();
                                }
                                else
                                {
                                    // A pending continuous-send change is applied only while not
                                    // in continuous mode. If setting it fails, the tick is retried
                                    // after LongInterval, and this break leaves only the inner
                                    // switch, skipping the read.
                                    if ((currentSensor.CommandInCSmodePeriodFlag) && (currentSensor.CS_Mode == ContinuousSendMode.NO_Continuous))
                                    {
                                        if (!PyroC_CS_modeSet(currentSensor.tmpCS_Mode))
                                        {
                                            MeasurementTimerAct(true, LongInterval);
                                            break;
                                        }
                                        else
                                            currentSensor.CommandInCSmodePeriodFlag = false;
                                    }
                                    if (currentSensor.CS_Mode != ContinuousSendMode.NO_Continuous)
                                    {
                                        ReadMeasurementEnergyPyro_CS_Mode_Procedure();
                                    }
                                    else
                                    {
                                        currentSensor.CS_Mode = ContinuousSendMode.NO_Continuous;
                                        ReadMeasurementEnergyPyroProcedure();
                                    }
                                }
                            }

                            break;
                        default:
                            break;
                    }

                    break;
                default:
                    break;
            }
        }

        //=================================================================================
        void ReadMeasurementEnergyPyroProcedure()
        {
            string Command_ANS = "";
            string ANS = "";
            MeasurementTimerAct(false, 0);
            int NextTimeIntervalMs = 1;
            switch (EnergySt)
            {
                case EnergyReadState.IDLE:
                    EnergySt = EnergyReadState.CHECK_NEW_VALUE_READY;
                    timer_EnergyReset = 0;
                    timer_FreqUpdate = 0; 
                    // IDLE only resets the counters and the timestamp PRINT uses for the time
                    // between pulses.
                    oldTimeStamp = DateTime.Now;

                    break;
                case EnergyReadState.FREQUENCY_UPDATE:
                    EnergySt = EnergyReadState.CHECK_NEW_VALUE_READY;
                    timer_FreqUpdate = 0;
                    if (SendCommand("SF", "", out ANS))
                    {
                        try
                        {
                            // The first character of the reply is dropped before parsing. A parse
                            // failure or a failed command shows 0.00.
                            double FVal = Convert.ToDouble(ANS.Substring(1));
                            string str = GlobalFunctions.EngineeringFormat(FVal, 0);
                            // The frequency label's visibility follows whether this window is
                            // enabled.
                            AdditionalData3.Visible = this.Enabled;
                            AdditionalData3.Text = str + "Hz";
                        }
                        catch
                        {
                            AdditionalData3.Text = "0.00";
                        }
                    }
                    else AdditionalData3.Text = "0.00";
                    break;

                case EnergyReadState.WAIT_TRIGGER:
                    timer_EnergyReset++;
                    timer_FreqUpdate++;
                    if (timer_EnergyReset > 1000 / (16 * NextTimeIntervalMs)) //No Pulses 
                    {
                        EnergySt = EnergyReadState.IDLE;
                        AdditionalData1.Text = "";
                        AdditionalData3.Text = "0Hz";
                    }
                    else
                    {
                        EnergySt = EnergyReadState.CHECK_NEW_VALUE_READY;
                    }
                    
                    break;

                case EnergyReadState.CHECK_NEW_VALUE_READY:
                    timer_EnergyReset++;
                    timer_FreqUpdate++;
                    Command_ANS = "EF";
                    SendCommand(Command_ANS, "*", out ANS);
                    EnergySt = (ANS.Contains("*1")) ? EnergyReadState.PRINT : EnergyReadState.WAIT_TRIGGER;
                    break;

                case EnergyReadState.PRINT:
                    timer_FreqUpdate++;
                    AdditionalData1.Text = "Trig";
                    
                    Command_ANS = "SE";
                    SendCommand(Command_ANS, "*", out ANS);
                    DateTime now = DateTime.Now;
                    // Microseconds since the previous printed pulse, so pulses 250 ms apart give
                    // 250000. The int cast truncates, and the result becomes the step time stored
                    // for statistics.
                    double TimeOutUs = 1000.0 * now.Subtract(oldTimeStamp).TotalMilliseconds;
                    oldTimeStamp = now;
                    PrepareAndPrintData(ANS, (int)TimeOutUs, true);
                    // A pulse restarts the no-pulse count.
                    timer_EnergyReset = 0;
                    EnergySt = (timer_FreqUpdate > 1000 / (16 * NextTimeIntervalMs)) ? EnergyReadState.FREQUENCY_UPDATE : EnergyReadState.WAIT_TRIGGER;
                    break;

                default:
                    break;
            }
            // The next tick is scheduled only while the link is up; otherwise the timer stays
            // stopped from the top of this method.
            if (CheckLinkConnectionStatus())
            {
                MeasurementTimerAct(true, NextTimeIntervalMs);
            }

        }

        //=================================================================================
        void ReadMeasurementEnergyThermoProcedure()
        {
            string Command_ANS = "";
            string ANS = "";
            MeasurementTimerAct(false, 0);
            int NextTimeIntervalMs =  20;

            switch (EnergySt)
            {
                case EnergyReadState.IDLE:
                    AdditionalData1.Text = "WAIT";
                    NextTimeIntervalMs =  100;
                    Command_ANS = "EF";
                    SendCommand(Command_ANS, "*", out ANS);
                    bool Ready = ANS.Contains("*1");
                    if (Ready)
                    {
                        // A value already ready in IDLE is read with SE only to clear it and is
                        // not displayed. The state stays IDLE, so the next tick checks again.
                        SendCommand("SE", "");//just reset
                        EnergySt = EnergyReadState.IDLE;
                    }
                    else
                    {
                        Command_ANS = "ER";
                        SendCommand(Command_ANS, "*", out ANS);
                        bool Wait_Trigger = ANS.Contains("*1");
                        EnergySt = (Wait_Trigger) ? EnergyReadState.WAIT_TRIGGER : EnergyReadState.IDLE;
                    }
                    break;
                case EnergyReadState.WAIT_TRIGGER:
                    AdditionalData1.Text = "READY";
                    Command_ANS = "ER";
                    SendCommand(Command_ANS, "*", out ANS);
                    EnergySt = (ANS.Contains("*1")) ? EnergyReadState.WAIT_TRIGGER : EnergyReadState.INTEGRATION;
                    NextTimeIntervalMs = 100;
                    break;
                case EnergyReadState.INTEGRATION:
                    AdditionalData1.Text = "INTEGRATION";
                    // The display is held at zero while integrating.
                    MeasurementValueLabel.Text = "0.000" + GlobalFunctions.CurrentUnitsSuffix(currentSensor.CurrentUnit);
                    Command_ANS = "EF";
                    SendCommand(Command_ANS, "*", out ANS);
                    EnergySt = (ANS.Contains("*0")) ? EnergyReadState.INTEGRATION : EnergyReadState.PRINT;
                    NextTimeIntervalMs = 100;
                    break;
                case EnergyReadState.PRINT:
                    AdditionalData1.Text = "READY";
                    Command_ANS = "SE";
                    Int32 TimeOfMeasuremntUs;
                    SendCommand(Command_ANS, "*", out ANS, out TimeOfMeasuremntUs, false);
                    // With StatisticEn false the value is shown and logged, but the statistics
                    // labels are not refreshed and the ring pointer does not advance.
                    PrepareAndPrintData(ANS, TimeOfMeasuremntUs, false);
                    EnergySt = EnergyReadState.IDLE;
                    NextTimeIntervalMs = 20;
                    
                    break;
                default:
                    break;
            }
            if (CheckLinkConnectionStatus())
            {
                MeasurementTimerAct(true, NextTimeIntervalMs);
            }
        }
        //==============================================================
        void ReadMeasurementPowerProcedure(int interval)
        {
            // Stops the tick while the device is queried; the interval argument is not applied
            // when disabling.
            MeasurementTimerAct(false, interval);
            string ANS = " ";
            int TimeOfMeasuremntUs;
            int NextTimeIntervalMs = 1;
            string Command_ANS;
            if (currentSensor.Type == SensorType.PY)
            {
                NextTimeIntervalMs = 1000;
                if (DateTime.Now.Subtract(TimeStampForFreq).TotalMilliseconds > StatisticUdateTimeMs)
                {
                    TimeStampForFreq = DateTime.Now;
                    ANS = " ";
                    SendCommand("EF", "*", out ANS);
                    bool Ready = ANS.Contains("*1");
                    if (Ready)
                    {
                        ANS = " ";
                        if (SendCommand("SF", "", out ANS))
                        {
                            try
                            {
                                double FVal = Convert.ToDouble(ANS.Substring(1));
                                string str = GlobalFunctions.EngineeringFormat(FVal, 0);
                                AdditionalData3.Visible = this.Enabled;
                                AdditionalData3.Text = str + "Hz";
                            }
                            catch
                            {
                                AdditionalData3.Text = "";
                            }
                        }
                        else AdditionalData3.Text = "";
                        // TicksWithoutPulses counts frequency checks, not timer ticks. A pulse
                        // resets it to 2, and two checks in a row without one clear the frequency
                        // label.
                        TicksWithoutPulses = 2;
                    }
                    else
                    {
                        TicksWithoutPulses--;
                        if (TicksWithoutPulses <= 0)
                        {
                            AdditionalData3.Text = "";
                            TicksWithoutPulses = 2;
                        }
                    }
                }
            }
            NextTimeIntervalMs = (currentSensor.Type == SensorType.WM)?110:NextTimeIntervalMs;
            ANS = " ";
            switch (currentSensor.CurrentUnit)
            {
                case GlobalFunctions.MeasurementUnit.POWER:
                    // WM sensors read power with SC 5 and return a multi-field reply that
                    // PrepareAndPrintData splits.
                    Command_ANS = (currentSensor.Type == SensorType.WM) ? "SC 5" : "SP";
                    break;
                case GlobalFunctions.MeasurementUnit.AMPS:
                    Command_ANS = "SA";
                    break;
                case GlobalFunctions.MeasurementUnit.RAW:
                    Command_ANS = "SR";
                    break;
                case GlobalFunctions.MeasurementUnit.ENERGY:
                    Command_ANS = "SE";
                    break;
                default:
                    Command_ANS = "SP";
                    break;
            }
            // A failed command skips parsing, but the tick is still rescheduled below.
            if (SendCommand(Command_ANS, "*", out  ANS, out TimeOfMeasuremntUs, false))
            {
                PrepareAndPrintData(ANS, TimeOfMeasuremntUs, true);
            }
            if (CheckLinkConnectionStatus())
            {
                // In turbo mode reads chain directly into StartMeasurement_SM without waiting for
                // the timer. The post-increment compares the old value, so counts 0 to 100 give
                // 101 direct calls, each nested on the stack. The 102nd pass schedules a normal
                // tick and resets the count.
                if ( (!TurboUpgradeCheckBox.Checked) ||(TurboModeCounter++ > 100) )
                {
                    TurboModeCounter = 0;
                    MeasurementTimerAct(true, NextTimeIntervalMs);
                }
                else 
                    StartMeasurement_SM();
            }
        }
       

        //===========================================================
        void PrepareAndPrintData(string ANS, int TimeOutUs, Boolean StatisticEn)
        {
            double CurentVal = 0;
            string SendStr = "";
            try
            {
                Boolean ReadingValid = false;
                double TriggerLvl = 0;
                double ADC_OutOfRange = 0;
                double Temperature = 0;
                double ADC_Value = 0;
                double StartFreq = 0;
                double StartRaw = 0;
                double RamTemperature = 0;
                
                
                // WM replies are space-separated after the first character. The words go to
                // T_IN_Current, T_OUT_Current, FLOW_Current, the value (or text containing OVER),
                // TriggerLvl, StartFreq, Temperature, ADC_OutOfRange, ADC_Value and StartRaw, with
                // a validity flag as the last word. Firmware above 1.03 also fills RamTemperature
                // from the second-to-last word.
                if (currentSensor.Type == SensorType.WM)
                {
                    bool isOor = false;
                    try
                    {
                        string[] ReplyWords;
                        ReplyWords = ANS.Substring(1).Split(' ');
                        int LastWordIndex = ReplyWords.Length - 1;
                        // At least five words are needed. A shorter reply leaves the readings and
                        // labels untouched, but the limit colours below still update.
                        if (LastWordIndex >= 4)
                        {
                            // This catch swallows missing or bad fields. Later locals keep their
                            // zeros, and fields not yet reached keep their previous values.
                            try
                            {
                                T_IN_Current = Convert.ToDouble(ReplyWords[0]);
                                T_OUT_Current = Convert.ToDouble(ReplyWords[1]);
                                FLOW_Current = Convert.ToDouble(ReplyWords[2]);
                                SendStr = ReplyWords[3];
                                isOor = SendStr.Contains("OVER");
                                CurentVal = (isOor)?0:Convert.ToDouble(SendStr);
                                TriggerLvl = Convert.ToDouble(ReplyWords[4]);
                                StartFreq = Convert.ToDouble(ReplyWords[5]);
                                Temperature = Convert.ToDouble(ReplyWords[6]);
                                ADC_OutOfRange = Convert.ToDouble(ReplyWords[7]);
                                ADC_Value = Convert.ToDouble(ReplyWords[8]);
                                StartRaw = Convert.ToDouble(ReplyWords[9]);
                                if (DeviceVersion > 1.03)
                                    RamTemperature = Convert.ToDouble(ReplyWords[LastWordIndex - 1]);
                            }
                            catch
                            {

                            }
                            // The last word must contain 1; otherwise the reading is dropped here
                            // with no chart point, log line or statistics.
                            ReadingValid = ReplyWords[LastWordIndex].Contains("1");
                            if (ReadingValid ==false) return;
                            AdditionalData1.Text = T_IN_Current.ToString("0.00°C");
                            AdditionalData2.Text = T_OUT_Current.ToString("0.00°C");
                            AdditionalData3.Text = FLOW_Current.ToString("0.00 l/m");

                            AddNewDataOnChart(CurentVal, FLOW_Current, T_IN_Current, T_OUT_Current, T_OUT_Current - T_IN_Current);
                        }
                        // Each limit is active only when above zero, so a UserPowerMax of 0 turns
                        // the value red only for OVER. Delta temperature is outlet minus inlet.
                        MeasurementValueLabel.ForeColor = ((isOor == true) || ((CurentVal > WFAlimits.UserPowerMax) && (WFAlimits.UserPowerMax > 0)))? System.Drawing.Color.Red :  System.Drawing.Color.Black;
                        AdditionalData3.ForeColor = ((FLOW_Current < WFAlimits.FlowRateMin) && (WFAlimits.FlowRateMin > 0)) ||
                                                    ((FLOW_Current > WFAlimits.FlowRateMax) && (WFAlimits.FlowRateMax > 0)) ? System.Drawing.Color.Red : System.Drawing.Color.Black;
                        AdditionalData2.ForeColor = ((T_OUT_Current - T_IN_Current) > WFAlimits.DeltaTemperatureMax) && (WFAlimits.DeltaTemperatureMax > 0) ? System.Drawing.Color.Red : System.Drawing.Color.Black;
                        AdditionalData1.ForeColor = (((T_OUT_Current - T_IN_Current) > WFAlimits.DeltaTemperatureMax) && (WFAlimits.DeltaTemperatureMax > 0)) ||
                                                    ((T_IN_Current > WFAlimits.InputTemperatureMax) && (WFAlimits.InputTemperatureMax > 0)) ? System.Drawing.Color.Red : System.Drawing.Color.Black;

                    }
                    catch
                    {
                        // Any other WM parsing failure reads as 0, and processing continues with
                        // that value.
                        CurentVal = 0;
                    }
                }
                else
                {
                    SendStr = ANS.Substring(1);
                    // Non-WM replies are a single number after the first character; a parse
                    // failure jumps to the outer catch.
                    CurentVal = Convert.ToDouble(SendStr);
                    AddNewDataOnChart(CurentVal);
                }
                // While FirstTimeMeasFlag is set, a reading is charted but skipped for logging and
                // statistics. The header is written once, just before the first logged line.
                if (FirstTimeMeasFlag)
                {
                    FirstTimeMeasFlag = false;
                    return;
                }
                if (FirstTimePrintFlag)
                {
                    FirstTimePrintFlag = false;
                    WriteHeaderToLogFiles();
                }
                TimeSpan t = System.DateTime.Now.Subtract(StartTime);
                double TimeFromStart = t.TotalSeconds;
                // The main CSV is skipped while BinaryStreamRuns, but the debug CSV below is
                // written either way. WM rows give whole seconds since StartTime; other rows give
                // seconds to three decimals.
                if (SensorDataFileCSV !=null && !BinaryStreamRuns)
                {
                    if (currentSensor.Type == SensorType.WM)
                    {
                        SensorDataFileCSV.WriteLine(TimeFromStart.ToString("0") + "," +
                                                    T_IN_Current.ToString("0.000") + "," +
                                                    T_OUT_Current.ToString("0.000") + "," +
                                                    FLOW_Current.ToString("0.000") + "," +
                                                    CurentVal.ToString("0.00000E0"));
                    }
                    else
                    {
                        SensorDataFileCSV.WriteLine(TimeFromStart.ToString("0.000") + "," +
                                                    (CurentVal.ToString("0.000E0") + "," +
                                                    GlobalFunctions.CurrentUnitsSuffix(currentSensor.CurrentUnit)));
                    }
                }

                if (DebugDataFileCSV != null)
                {
                    if (currentSensor.Type == SensorType.WM)
                    {
                        DebugDataFileCSV.WriteLine(TimeFromStart.ToString("0.000") + "," +
                                                   CurentVal.ToString("0.00000E0") + "," +
                                                   TriggerLvl.ToString("0.000") + "," +
                                                   T_IN_Current.ToString("0.000") + "," +
                                                   T_OUT_Current.ToString("0.000") + "," +
                                                   StartFreq.ToString("0.000") + "," +
                                                   FLOW_Current.ToString("0.000") + "," +
                                                   ADC_OutOfRange.ToString("0.000") + "," +
                                                   StartRaw.ToString("0") + "," +
                                                   Temperature.ToString("0") + "," +
                                                   ADC_Value.ToString("0.000") + "," +
                                                   RamTemperature.ToString("0.0000"));
                    }
                    else
                    {
                        DebugDataFileCSV.WriteLine(TimeFromStart.ToString("0.000") + "," +
                                                    (CurentVal.ToString("0.000E0") + "," +
                                                    GlobalFunctions.CurrentUnitsSuffix(currentSensor.CurrentUnit)));
                    }
                }


                // Both arrays share StatisticArrayPointer, so a value and its step time stay in
                // the same slot.
                StatisticCurrentValueArray[StatisticArrayPointer] = CurentVal;
                StatisticTime_us_StepsArray[StatisticArrayPointer] = TimeOutUs;

                // Keeps only the exponent part of the reply, so 1.234E-3 gives 1E-3, which parses
                // to 0.001. A reply with no E makes Substring throw at index -1, which ends in the
                // catch after the value is already stored.
                string convertStr = "1" + SendStr.Substring(SendStr.IndexOf('E'));
                double exponent = Convert.ToDouble(convertStr);
                PrintCurrentValueAndStaticsticData(exponent, StatisticEn);
                // TestModeFunc runs after each processed reading while TestMode is on.
                if (TestMode)
                {
                    TestModeFunc();
                }
            }
            catch
            {
                // An OVER reply resets both temperature labels to 0.00°C, and the value label then
                // shows the raw text.
                if (SendStr.Contains("OVER"))
                {
                    AdditionalData1.Text = (0.00).ToString("0.00°C");
                    AdditionalData2.Text = (0.00).ToString("0.00°C");
                }
                try
                {
                    MeasurementValueLabel.Text = SendStr;
                }
                catch
                {
                 MeasurementValueLabel.Text = "";
                }
               }

         }
    }
}
