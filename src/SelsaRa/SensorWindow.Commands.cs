/*
 * Drives a measurement sensor from a Windows Forms window. It sends text commands over a
 * serial/USB port or a Telnet link, logs each exchange, and turns menu, button and combo box
 * actions into those commands. Every SendCommand overload ends in the private six-argument one.
 * That method first turns continuous sending off with "CS 1", then picks the transport by
 * TypeOfConnection, sorts failures into CommandError values, writes time-stamped entries to
 * SensorBufferFile, and can start reconnection through ConnectState and the measurement timer.
 * Setting changes follow one order: send the command, reset the energy state, WaitChangesEnd,
 * reset statistics, then ReadSettingAndUpdateGUI. Shared fields such as deviceSt,
 * CommandProcedureAct, ShotCounter and currentSensor tie measurement start/stop, reconnection and
 * the noise test together.
 */
using System;
using System.Text;
using System.IO;
using System.IO.Ports;
using System.Windows.Forms;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Win32;
using ZedGraph;

namespace SelsaRa
{
    partial class SensorWindow:Form
    {
        //*******************
        private void TestModeFunc()
        {
            string ans = " ";
            GlobalFunctions.StatisticStruct A;
            // One step of the all-range noise test. Nothing happens until TestAllRAngeNoise
            // reports the collected statistics as ready. Then the current range is read with "RR"
            // and one CSV row is written. Below range 15 the range is stepped up with "WR n+1" and
            // statistics restart. At 15 or above the file is closed and the test ends.
            if(GlobalFunctions.TestAllRAngeNoise(StatisticCurrentValueArray, 66666.66666666667, StatisticArrayPointer,out A))
            {
                //Range
                SendCommand("RR", "*", out ans);
                // The first character of the reply is skipped and the rest is parsed, e.g. a reply
                // "*7" gives range 7.
                int rangere = System.Convert.ToInt32(ans.Substring(1));
                // Example: range 7 sends "WR 8" and writes the row for range 7. Range 15 takes the
                // else branch and finishes the test.
                if (rangere < 15)
                {
                    SendCommand("WR " + (rangere + 1).ToString(), "*");
                    if (TestFile != null)
                    {
                        // The row is labelled with the range just measured. The "WR" sent above
                        // affects only the next batch of samples.
                        TestFile.Write(rangere.ToString() + "," + A.Average.ToString() + "," + A.STDev.ToString() + "," + A.Maximum.ToString() + "," + A.Minimum.ToString() + "\n");
                    }
                    // Clearing the statistics makes the next TestAllRAngeNoise check use only
                    // samples taken at the new range.
                    ResetStatistictValue();
                }
                else
                {
                    if (TestFile != null)
                    {
                        TestFile.Write(rangere.ToString() + "," + A.Average.ToString() + "," + A.STDev.ToString() + "," + A.Maximum.ToString() + "," + A.Minimum.ToString() + "\n");
                        // Nulling TestFile after Close stops any later step from writing to the
                        // closed stream.
                        TestFile.Close();
                        TestFile = null;
                    }
                    // Clearing TestMode ends the run started by TestNoise_Click, and the button
                    // becomes usable for a new run.
                    TestMode = false;
                    TestNoiseButton.Enabled = true;
                }
            }
        }
        //*******************
        public bool SendCommand(string comm, string ReplyExpected,bool ReconectEnable)
        {
            // Discards the reply and timing, shows no popup, and lets the caller choose whether a
            // failure starts reconnection.
            string ans = "";int TimeOutUs;
            return SendCommand(comm, ReplyExpected, out ans, out TimeOutUs,false,ReconectEnable);
        }
        public bool SendCommand(string comm, string ReplyExpected)
        {
            string ans = "";
            int TimeOutUs;
            // Through the five-argument overload this path has reconnection enabled and popups
            // off.
            return SendCommand(comm, ReplyExpected, out ans, out TimeOutUs, false);
        }
        public bool SendCommand(string comm, string ReplyExpected, out string ANS)
        {
            int TimeOutUs;
            return SendCommand(comm, ReplyExpected, out ANS, out TimeOutUs, false);
        }

        public bool SendCommand(string comm, string ReplyExpected, out string ANS, bool MessageEn)
        {
            int TimeOutUs;
            return SendCommand(comm, ReplyExpected, out ANS, out TimeOutUs, MessageEn);
        }
        public bool SendCommand(string comm, string ReplyExpected, out string ANS,out int TimeOutUs,bool MessageEn)
        {
            // Reconnect on failure is on for every public overload except the three-argument bool
            // one when given false, and SendCommandLongWait.
            return SendCommand(comm, ReplyExpected, out ANS, out TimeOutUs, MessageEn, true);
        }

        public bool SendCommandLongWait(string comm, string ReplyExpected, out string ANS)
        {
            int TimeOutUs;
            // Differs from the (comm, ReplyExpected, out ANS) overload only in passing
            // ReconectEnable false, so a failure here never sets ConnectState to StartReconnect.
            return SendCommand(comm, ReplyExpected, out ANS, out TimeOutUs, false,false);
        }

        private bool SendCommand(string comm, string ReplyExpected, out string ANS, out int TimeOutUs, bool MessageEn, bool ReconectEnable)
        {
            // Detaching the handlers keeps the manual send button and double-click from starting
            // SendCommandButton_Click while this command runs. Both return paths attach them
            // again.
            SendCommButton.Click -= new EventHandler(SendCommandButton_Click);
            CommandStringTextBox.DoubleClick -= new EventHandler(SendCommandButton_Click);
            // "ERROR" is what gets logged as the reply when the Telnet path fails before
            // ReceiveCommandReply assigns log.
            string log = "ERROR" ;
            ANS = "";
            // Marks a command in progress for other code in the class; it is cleared just before
            // the final return.
            CommandProcedureAct = true;
            TimeOutUs = 0;
            // comSend keeps the "$" form for the status label, because the Telnet branch rewrites
            // comm with a trailing CR.
            string comSend = "$" + comm;
         
            bool CommandResult = true;
            CommandError ERROR = CommandError.AllOk;
            string StartTime = "";
            string StopTime = "";
            // In continuous mode, every command except CS1 is preceded by "CS 1". The previous
            // mode is saved in tmpCS_Mode and CommandInCSmodePeriodFlag is set. CS_Mode is set to
            // NO_Continuous before the nested call so that call does not enter this block again.
            if (currentSensor.CS_Mode != ContinuousSendMode.NO_Continuous)//If continuous send is active and the command is for another mode than CS1 stop CS mode
            {
                // A plain substring test, so any command text containing "CS1" or "CS 1" skips the
                // switch.
                if (!(comm.Contains("CS1") || comm.Contains("CS 1")))
                {
                    currentSensor.CommandInCSmodePeriodFlag = true;
                    currentSensor.tmpCS_Mode = currentSensor.CS_Mode;
                    currentSensor.CS_Mode = ContinuousSendMode.NO_Continuous;
                    string ReplyExpected2 = "*";
                    string Ans2;
                    int tOut;
                    if (!SendCommand("CS 1", ReplyExpected2, out Ans2, out tOut, false, false))
                    {
                        // A false return still counts as success here if the reply contains "*".
                        // Only a reply without "*" abandons the outer command.
                        if (!Ans2.Contains(ReplyExpected2))
                        {
                            if (SensorBufferFile != null)
                            {
                                try
                                {
                                    // Both the abandoned command and the CS 1 reply are logged
                                    // here, because the normal logging further down is never
                                    // reached.
                                    SensorBufferFile.Write(GlobalFunctions.DateTimeString() + GlobalFunctions.CangeBinaryCodesToString("$" + comm + "\r"));
                                    SensorBufferFile.Write(GlobalFunctions.DateTimeString() + GlobalFunctions.CangeBinaryCodesToString(Ans2));
                                }
                                catch { SensorBufferFile = null; }
                            }
                            // The caller receives the CS 1 reply as its answer and false as the
                            // result.
                            ANS = Ans2;
                            SendCommButton.Click += new EventHandler(SendCommandButton_Click);
                            CommandStringTextBox.DoubleClick += new EventHandler(SendCommandButton_Click);
                            return false;
                        }
                    }
                    CommandProcedureAct = true;                 //The CS 1 call has ended its own command, not this one
                    SendCommButton.Click -= new EventHandler(SendCommandButton_Click);
                    CommandStringTextBox.DoubleClick -= new EventHandler(SendCommandButton_Click);
                }
            }

            if (TypeOfConnection == ConnectionType.RS232_USB)
            {
                // The serial path presets 60000, but this is overwritten below by the measured
                // elapsed time.
                TimeOutUs = 60000;
                string ANStemp="";
                DateTime tsps = System.DateTime.Now;
                StartTime = GlobalFunctions.DateTimeString();
                // comm is passed by ref, so the label below shows whatever form the port layer
                // leaves in it, with CR removed.
                ERROR = ComPortConn.SendCommandComPort(ref comm, ReplyExpected, out ANS, out ANStemp);
                StopTime = GlobalFunctions.DateTimeString();
                log = ANS;
              
                // Elapsed milliseconds times 1000 gives microseconds; e.g. 12.4 ms becomes 12400,
                // and the label shows "12".
                TimeOutUs = Convert.ToInt32(1000.0 * DateTime.Now.Subtract(tsps).TotalMilliseconds);
                TimeoutTextLabel.Text = (TimeOutUs / 1000.0).ToString("0");
                CommandTexLabel.Text = comm.Replace("\r","") + "->" + ANS;
            }
            else
            {
                // Telnet framing is "$" + command + CR; this framed form is also what gets logged
                // and reported in errors.
                comm = "$" + comm + "\r";
                // Each later step runs only while ERROR is still AllOk, so the first failure
                // decides the error kind: Connect, then Sending, Receiving, Reply.
                if (!CheckLinkConnectionStatus())
                {
                    ERROR = CommandError.Connect;
                }
                StartTime = GlobalFunctions.DateTimeString();

                if (ERROR == CommandError.AllOk)
                {
                    try
                    {
                        TelnetConn.WriteLine(comm);
                    }
                    catch { ERROR = CommandError.Sending; }
                }

                if (ERROR == CommandError.AllOk)
                {
                
                    // While deviceSt is FirmwareUpgrade, a failed receive is not treated as an
                    // error.
                    if (!TelnetConn.ReceiveCommandReply(comm, out ANS, out log, out TimeOutUs))
                    {
                        if (deviceSt != DeviceState.FirmwareUpgrade)
                        {
                            ERROR = CommandError.Receiving;
                        }
                    }
           
                }
                StopTime = GlobalFunctions.DateTimeString();
                // TimeOutUs comes from ReceiveCommandReply. It stays 0 when the connect or send
                // step failed.
                TimeoutTextLabel.Text = (TimeOutUs / 1000.0).ToString("0");
                CommandTexLabel.Text = comSend + "->" + ANS;
                // An empty ReplyExpected accepts any reply. Otherwise it is a substring match,
                // e.g. "*" matches "*OK 3".
                if (ERROR == CommandError.AllOk && ReplyExpected != "")
                {
                    if (!ANS.Contains(ReplyExpected))
                    {
                        ERROR = CommandError.Reply;
                    }
                }
            }
            // Writes two log entries: the start stamp with the command, then the stop stamp with
            // the raw reply. If a write throws, the log file is dropped by nulling it, which
            // triggers the one-time message further down.
            if (SensorBufferFile != null)
            {
                try
                {
                    SensorBufferFile.Write(StartTime + GlobalFunctions.CangeBinaryCodesToString(comm));
                    SensorBufferFile.Write(StopTime + GlobalFunctions.CangeBinaryCodesToString(log));
                }
                catch { SensorBufferFile = null; }
            }
            if (ERROR != CommandError.AllOk)
            {
                string MsgPrint = "";
                switch (ERROR)
                {
                    case CommandError.Connect:
                        // For connect failures ANS is replaced with "not connect", so callers that
                        // display ANS show the reason.
                        MsgPrint = " No connection (" + comm + ")";
                        ANS = "not connect";
                        break;
                    case CommandError.Sending:
                        MsgPrint =" Error sending command: " + comm;
                        break;
                    case CommandError.Receiving:
                        MsgPrint = " BAD Receive " + GlobalFunctions.CangeBinaryCodesToString(log);
                        break;
                    case CommandError.Reply:
                        MsgPrint = " BAD Reply " + GlobalFunctions.CangeBinaryCodesToString(log);
                        break;
                    default:
                        break;
                }
                // MessageEn only chooses between a popup and a log line. The result is false
                // either way.
                if (MessageEn)
                {
                    GlobalFunctions.MessagePopUp(MsgPrint, ref SensorBufferFile, Text);
                }
                else
                {
                    if (SensorBufferFile != null)
                    {
                        SensorBufferFile.Write(GlobalFunctions.DateTimeString() + MsgPrint);
                    }
                }
                // Reconnection is not done here. ConnectState is set to StartReconnect and the
                // measurement timer is restarted with 1, leaving the timer-driven code to act on
                // the state.
                if (ReconectEnable)
                {
                    ConnectState = RenewConnectiontSate.StartReconnect;
                    MeasurementTimerAct(true, 1);
                }
                CommandResult = false;
            }

            
            // BufferFileActFailed makes the log-file error box appear once, however many commands
            // follow with no log file.
            if (!BufferFileActFailed & SensorBufferFile == null)
            {
                MessageBox.Show("Log file Error! (" + comm + ")", DeviceInterfaceAddress, MessageBoxButtons.OK, MessageBoxIcon.Stop);
                BufferFileActFailed = true;
            }




            // The flag is cleared and the handlers attached again only after logging and error
            // handling are done.
            CommandProcedureAct = false;
            SendCommButton.Click += new EventHandler(SendCommandButton_Click);
            CommandStringTextBox.DoubleClick += new EventHandler(SendCommandButton_Click);
            return CommandResult;
        }

        //*******************
        //*******************
        public void SensorDisconnect(bool CommandEnable)
        {
            // The flush timer is stopped first, even when the link is already down and the method
            // returns at once.
            TimerFileFlush.Stop();
            if (!CheckLinkConnectionStatus())
            {
                return;
            }
            // Measurement is stopped while the link is still open, so the continuous-send change
            // can still reach the device.
            StopMeasurementFunc();
            if (TypeOfConnection == ConnectionType.RS232_USB)
            {
                // The serial branch only closes the port; no "QU" or CS change is sent there.
                ComPortConn.ComPortEnable( DeviceInterfaceAddress,  false, false);
            }
            else
            {
                // On Telnet, continuous sending is turned off, "QU" is sent if allowed, then
                // Telnet and the UDP socket are closed. Errors from the UDP close are ignored.
                if (!(currentSensor.CS_Mode == ContinuousSendMode.NO_Continuous))
                {
                    PyroC_CS_modeSet(ContinuousSendMode.NO_Continuous);
                }
                if (CommandEnable)
                {
                    // "QU" expects a reply containing "*OK"; CommandEnable false skips it.
                    SendCommand("QU", "*OK");
                }
                TelnetConn.TelnetDisconnection();                
                try
                {
                    UDP_Socket.Close();
                }
                catch { }
            }	      

            // Hides the setup, statistics and save controls, and marks an open graph with a
            // "Sensor Disconnect" title.
            SetupGroupBox.Visible = false;
            StatisticGroupBox.Visible = false;
            SaveStartUpButton.Visible = false;            
            if (GraphsChartOpenned)
            {
                GraphsChart.myGraphControl.GraphPane.Title.IsVisible = true;
                GraphsChart.myGraphControl.GraphPane.Title.Text = "Sensor Disconnect";
                GraphsChart.Refresh();
            }
        }


        private void SendCommandButton_Click(object sender, EventArgs e)
        {
            // The button is disabled and both handlers detached so this handler cannot be entered
            // again while it runs.
            SendCommButton.Enabled = false;
            SendCommButton.Click -= new EventHandler(SendCommandButton_Click);
            CommandStringTextBox.DoubleClick -= new EventHandler(SendCommandButton_Click);  
            
            // If StartConnection fails, the second link check below is false and nothing is sent.
            if (!CheckLinkConnectionStatus())													// if not open try reconnect 
            {
                if (StartConnection())
                {
                    ReadSensorProperty();
                }	
            }

            if (CheckLinkConnectionStatus())
            {
                string ANS;
                int TimeOutUs;

                // UDP frame: RequestCommandStartString + counter as four hex digits + "$" + text +
                // CRLF. E.g. counter 26 gives "001A". The send is asynchronous and completes
                // through UDP_Send.
                if (UDP_CommandEnCheckBox.Checked)
                {
                    string comm = CommandStringTextBox.Text;
                    // The counter is incremented before framing, so it moves on even when the send
                    // throws.
                    CommandIndicatorCounter++;
                    try
                    {
                        comm = RequestCommandStartString + CommandIndicatorCounter.ToString("X4") + "$" + comm + "\r\n";
                        byte[] sendbuf = Encoding.ASCII.GetBytes(comm);
                        UDP_Socket.BeginSendTo(sendbuf, 0, sendbuf.Length, SocketFlags.None, UDP_EndPoint, (AsyncCallback)UDP_Send, null);
                        CommandReply.Text = "";
                    }
                    catch (Exception exp)
                    {
                        MessageBox.Show(exp.Message, "UDP Send", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
                else
                {
                    
                    // Manual commands accept any reply (""), show failures as popups, and keep
                    // reconnection enabled.
                    SendCommand(CommandStringTextBox.Text, "", out ANS, out TimeOutUs, true);
                    CommandReply.Text = ANS;
                }
            }
            SendCommButton.Enabled = true;
            // Removing and then adding leaves exactly one subscription per event, whether or not
            // SendCommand ran and attached them.
            SendCommButton.Click -= new EventHandler(SendCommandButton_Click);              //SendCommand above attaches them at its end too
            CommandStringTextBox.DoubleClick -= new EventHandler(SendCommandButton_Click);
            SendCommButton.Click += new EventHandler(SendCommandButton_Click);
            CommandStringTextBox.DoubleClick += new EventHandler(SendCommandButton_Click);
        }

        public bool CheckConnection_HP()
        {
                // The "HP" probe has reconnection disabled, so a failed probe does not itself set
                // ConnectState to StartReconnect.
                if (CheckLinkConnectionStatus())
                {
                    return (SendCommand("HP", "*", false)); 
                }
                else { return false; }
        }

        private RenewConnectiontSate ReconnectProcedure()
        {
            bool InterfacePresent = false;
            bool UnitConnectToHost = false;

            // ShotCounter counts failed attempts. Failures at counts 0, 1 and 2 raise it to 1, 2,
            // 3 and return TryAutoReconnect. The next call at 3 returns UserAskReconnect and
            // resets it, whatever this probe found.
            InterfacePresent = CheckIfInterfacePresent();
            Thread.Sleep(100);                  // to make chance for telnet thread to empty the port é it commands for PD fails with time out for first time

            if (InterfacePresent)
            {
                // The link is reopened with StartConnection(false) only when the first "HP" fails;
                // "HP" is then sent once more to confirm.
                if (!CheckConnection_HP())			// test connection by send HP command
                {
                    if (StartConnection(false))
                    {
                        UnitConnectToHost = CheckConnection_HP();
                    }
                }
                else
                {
                    UnitConnectToHost = true;
                }
            }
            if (ShotCounter < 3)
            {
                if (!UnitConnectToHost || !InterfacePresent)
                {
                    ShotCounter += 1;
                    CommandTexLabel.Text = "Lost connection ,try Auto Reconnect " + ShotCounter.ToString();
                    try
                    {
                        // Errors writing this line, including a null SensorBufferFile, are
                        // ignored.
                        SensorBufferFile.Write(GlobalFunctions.DateTimeString() + CommandTexLabel.Text);
                    }
                    catch
                    {
                    }
                    return RenewConnectiontSate.TryAutoReconnect;
                }
                else
                {
                    ShotCounter = 0;
                    // On success the flush timer stopped by SensorDisconnect is restarted and the
                    // counter cleared.
                    TimerFileFlush.Start();
                    return RenewConnectiontSate.CheckDevice;
                }
            }
            else
            {
                ShotCounter = 0;
                return RenewConnectiontSate.UserAskReconnect;
            }

        }
        //*************************
        public  void StopMeasurementFunc()
        {


        // The timer stops, continuous sending goes off, and ConnectState goes to IDLE so
        // reconnection logic stays idle. The button then offers "Start".
        MeasurementTimerAct(false, 0);
            PyroC_CS_modeSet(ContinuousSendMode.NO_Continuous);
        ConnectState = RenewConnectiontSate.IDLE;
        StartStopButton.Text = "Start";
        deviceSt = DeviceState.IDLE;
      
        }
        public void StartMeasurementFunc()
        {   
            // Measurement starts only when the mode/sensor query and the link check both pass. It
            // restarts the timer with period 2, turns on PYRO_BINARY_CALC continuous sending, and
            // sets FirstTimeMeasFlag for the first sample.
            if (ApplicationModeAndSensorPresentQuery() && CheckLinkConnectionStatus())
            {
                int MeasurementPeriod = 2;
                MeasurementTimerAct(true, MeasurementPeriod);
                StatisticTimeChoiceComboBox.SelectedIndex =0;      
                StartStopButton.Text = "Stop";
                ConnectState = RenewConnectiontSate.ConnectionEnable;
                deviceSt = DeviceState.Measurement;
                PyroC_CS_modeSet(ContinuousSendMode.PYRO_BINARY_CALC);
                ResetEnergySM_Thermo();
                FirstTimeMeasFlag = true;
            }
        }

        private void MeasurementChoice_Changed(object sender, EventArgs e)
        {
            // The event fires for the radio button being unchecked as well; only the newly checked
            // one acts.
            if (((RadioButton)sender).Checked == true)
            {
                RadioButton MeasChoice = (RadioButton)sender; 
                GlobalFunctions.MeasurementUnit sr;
                // Unknown button text falls back to POWER.
                switch (MeasChoice.Text)
                {
                    case "POWER":
                        sr= GlobalFunctions.MeasurementUnit.POWER;
                        break;
                    case "ENERGY":
                        sr= GlobalFunctions.MeasurementUnit.ENERGY;
                        break;
                    case "RAW":
                        sr= GlobalFunctions.MeasurementUnit.RAW;
                        break;
                    case "AMPS":
                        sr= GlobalFunctions.MeasurementUnit.AMPS;
                        break;
                    default:
                        sr = GlobalFunctions.MeasurementUnit.POWER;
                        break;
                }
                // Statistics are reset only on a real unit change, so picking the current unit
                // again keeps the collected samples.
                if (sr != currentSensor.CurrentUnit)
                {
                    currentSensor.CurrentUnit = sr;
                    ResetStatistictValue();
                }
            }
        }

    
        private void TestNoise_Click(object sender, EventArgs e)
        {
            // Starts the noise test at range 0 ("WR 0"). TestModeFunc then steps the range upward.
            TestMode = true;
            ResetStatistictValue();
            TestNoiseButton.Enabled = false;
            SendCommand("WR 0", "*");
            try
            {
                // The CSV is overwritten each run. If it cannot be opened, TestFile is null and
                // the test still steps through the ranges without writing rows.
                TestFile = new StreamWriter("AllRangeNoiseTest.csv", false, Encoding.Default);
                TestFile.Write("Range,Aver,STDev,Max,Min\n");
            }
            catch{TestFile = null; }
        }

        public void ResetStatistictValue()
        {
            // Resetting the pointer and clearing both arrays makes the next statistics start from
            // no samples; the labels are blanked to match.
            StatisticArrayPointer = 0;
            Array.Clear(StatisticTime_us_StepsArray, 0, StatisticTime_us_StepsArray.Length);
            Array.Clear(StatisticCurrentValueArray, 0, StatisticCurrentValueArray.Length);
            MeasurementValueLabel.Text = "0.000"  + GlobalFunctions.CurrentUnitsSuffix(currentSensor.CurrentUnit);
            STDevPrintLabel.Text = "";
            AveragePrintLabel.Text = "";
            MaximumPrintLabel.Text = "";
            MinimumPrintLabel.Text = "";

            // If the start timer is running, it is re-armed through MeasurementTimerAct with 1500.
            if (TimerStartMeasuremen.Enabled)
            {
                MeasurementTimerAct(true, 1500);
            }
        }

        //*******************
        private  bool  ChangeRange(int newIndex)
        {
            // With auto range enabled the combo index is one above the device index, e.g. index 3
            // sends "WN 2".
            newIndex += (currentSensor.AUTO_RangeEn) ? -1 : 0;

            if (!SendCommand("WN " + newIndex.ToString(), "*"))
            {
                return false;
            }
            // After the device accepts the change: energy state reset, wait for the device, clear
            // statistics, then reread settings into the GUI.
            ResetEnergySM_Thermo();
            WaitChangesEnd();
            ResetStatistictValue();
            ReadSettingAndUpdateGUI();		
            return true;
        }
        private void ChangeRangeEvent(object sender, EventArgs e)
        {
            ChangeRange(RangeChoice.SelectedIndex);
        }

        //*******************
    
        private bool ChangeWavelength(int newIndex)
        {
            string ModifyString = "Add...";
            string ChangeString = "Modify...";
            string RemoveString = "Remove...";
            int ModifyIndex = 0;
            int ChangeIndex = 0;
            int RemoveIndex = 0;

            if (currentSensor.CurveTypeWL == WL_CurveType.CONTINUOUS)
            {
                // In CONTINUOUS curve mode the combo also holds action entries; their positions
                // are looked up by text on each call.
                ModifyIndex = WavelengthsChoiceComboBox.Items.IndexOf(ModifyString);
                ChangeIndex = WavelengthsChoiceComboBox.Items.IndexOf(ChangeString);
                RemoveIndex = WavelengthsChoiceComboBox.Items.IndexOf(RemoveString);

                WL_ChangeType Changetype;

                if (WavelengthsChoiceComboBox.SelectedIndex == ModifyIndex)
                {
                    Changetype = WL_ChangeType.ADD;
                }
                else if (WavelengthsChoiceComboBox.SelectedIndex == ChangeIndex)
                {
                    Changetype = WL_ChangeType.MODIFY;
                }
                else if (WavelengthsChoiceComboBox.SelectedIndex == RemoveIndex)
                {
                    Changetype = WL_ChangeType.REMOVE;
                }
                else
                {
                    Changetype = WL_ChangeType.NOTHING;
                }

                if (Changetype != WL_ChangeType.NOTHING)
                {
                    StopMeasurementFunc();
                    // An action entry stops measurement and opens ModifyWL without blocking. No
                    // command is sent, and true is returned.
                    ModifyWL NE = new  ModifyWL( this, Changetype);
                    NE.Show();
                    return true;

                }
            }

            if (currentSensor.CurveTypeWL == WL_CurveType.CONTINUOUS)
            {
                // Underscores are replaced by spaces before parsing. An out-of-range value, e.g.
                // 1200 with limits 400 and 1100, shows a popup and reloads the list instead of
                // sending.
                int Wl = Convert.ToInt32(WavelengthsChoiceComboBox.Text.Replace('_', ' '));
                
                if (Wl > currentSensor.WL_MAX || Wl < currentSensor.WL_MIN)
                {
                    string sMIN = currentSensor.WL_MIN.ToString() + "nm";
                    string sMAX = currentSensor.WL_MAX.ToString() + "nm";
                    GlobalFunctions.MessagePopUp("WAVELENGTH OUT OF RANGE (From " + sMIN + " to " + sMAX + ")", ref SensorBufferFile, Text);
                    ReadWavelengths();
                    return true;
                }
            }

            // The combo index is mapped through LUT_for_WL_index to the device index. That mapped
            // value is what "WI" receives and what WL_CurrentIndex stores.
            newIndex = currentSensor.LUT_for_WL_index[newIndex];
            if (!SendCommand("WI " + newIndex.ToString(), "*"))
            {
                return false;
            }
            ResetEnergySM_Thermo();
            WaitChangesEnd();
            currentSensor.WL_CurrentIndex = newIndex;
            ResetStatistictValue();
            ReadSettingAndUpdateGUI();
            return true;
        }

        private void ResetEnergySM_Thermo()
        {
            // Only non-PY sensors measuring ENERGY are affected: the energy read state returns to
            // IDLE and "WAIT" is shown until a new reading arrives.
            if (currentSensor.Type != SensorType.PY)
            {
                if (currentSensor.CurrentUnit == GlobalFunctions.MeasurementUnit.ENERGY)
                {
                    EnergySt = EnergyReadState.IDLE;
                   
						AdditionalData1.Text = "WAIT";
                       
                }
            }
        }

        private void ChangeWavelengthEvent(object sender, EventArgs e)
        {
            ChangeWavelength(WavelengthsChoiceComboBox.SelectedIndex);
        }

        //*******************
        private bool ChangeFilterSt()
        {
            bool CommandReply = true;
            // Only the first two entries are valid. With FilterEN, "FQ n" expects "* n " followed
            // by both entry texts. Otherwise "DQ n" expects "*". E.g. index 1 sends "FQ 2".
            if (ChoiceFilterComboBox.SelectedIndex < 2)
            {
                string Mess;
                string Comm;
                if (currentSensor.FilterEN)
                {
                    string filnum = (ChoiceFilterComboBox.SelectedIndex + 1).ToString();
                    Mess = "* " + filnum + " " + ChoiceFilterComboBox.Items[0] + " " + ChoiceFilterComboBox.Items[1];
                    Comm = "FQ " + filnum;
                }
                else
                {
                    string filnum = (ChoiceFilterComboBox.SelectedIndex + 1).ToString();
                    Mess = "*";
                    Comm = "DQ " + filnum;
                }
                if (!SendCommand(Comm, Mess))
                {
                    CommandReply = false;
                }
            }
            else
            {
                CommandReply = false;
            }
            // An invalid entry and a failed command both end in the same popup and return false
            // before any GUI refresh.
            if (!CommandReply)
            {
                GlobalFunctions.MessagePopUp("Filter state change problem!!", ref SensorBufferFile, Text);
                return false;
            }
            ResetEnergySM_Thermo();
            WaitChangesEnd();
            ReadSettingAndUpdateGUI();
            return true;
        }
        private void ChoiseFilterSt_SelectedIndexChanged(object sender, EventArgs e)
        {
            ChangeFilterSt();
        }

        //*******************
        private void SaveStartUpButton_Click(object sender, EventArgs e)
        {
            SaveCurrentState(true);
        }
        //*******************
        private void PingButton_Click(object sender, EventArgs e)
        {
            // Pings DeviceInterfaceAddress and reports the outcome in a box titled with that
            // address.
            if (GlobalFunctions.CheckConnectionsPing(DeviceInterfaceAddress))
            {
                MessageBox.Show("Ping successful " + DeviceInterfaceAddress, DeviceInterfaceAddress);
            }
                
            else
            {
                MessageBox.Show("Ping NOT successful " + DeviceInterfaceAddress,DeviceInterfaceAddress);
            }
        }
        //*******************
        private void StopStartButton_Click(object sender, EventArgs e)
        {
            // The log records the button text before toggling, so starting logs "Start" and
            // stopping logs "Stop". A logging exception goes to the global log instead.
            try
            {
                if (SensorBufferFile != null)
                {
                    SensorBufferFile.Write(GlobalFunctions.DateTimeString() + "Measurment: " + StartStopButton.Text);
                }
            }
            catch (Exception Exc) { if (MainWindow.GlobalLogFile != null) { MainWindow.GlobalLogFile.Write(GlobalFunctions.DateTimeString() + " !!! Exception: " + Exc.ToString()); } }


            // Toggles on deviceSt. If StartConnection fails, toStartMeasurement stays true, but
            // StartMeasurementFunc's own link check then refuses to start.
            if (deviceSt != DeviceState.Measurement)
            {
                bool toStartMeasurement = true;
                if (!CheckLinkConnectionStatus())			// if connection isn't reconnect ans read property
                {
                    if (StartConnection())
                    {
                        toStartMeasurement = ReadSensorProperty();
                    }
                }
                if (toStartMeasurement)
                {
                    StartMeasurementFunc();
                }
            }
            else
            {
                StopMeasurementFunc();
            }
        }
        //*******************
        private void SetupDeviceToolStripMenuItem_Click(object sender, EventArgs e)
        {
   
            // Measurement is paused around the modal setup dialog. It is resumed even when reading
            // the setup failed and the dialog was not shown.
            bool StartMeasFlag = deviceSt == DeviceState.Measurement;
            if (StartMeasFlag)
            {
                StopMeasurementFunc();
            }

            bool CommResult;
            SensorSetupDisplayView SetUpWindow = new SensorSetupDisplayView(Text, this, out CommResult);
            if (CommResult)
            {
                SetUpWindow.ShowDialog();
            }
            else
            {
                GlobalFunctions.MessagePopUp("Read Setup Information Error!", ref SensorBufferFile, Text);
            }
            if (StartMeasFlag)
            {
                StartMeasurementFunc();
            }
         }

        private void zeroingToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Zeroing opens without blocking after stopping measurement; its menu item stays
            // disabled here.
            StopMeasurementFunc();
            Zeroing_ToolStripMenuItem.Enabled = false;
			ZeroingForm ResetToForm = new ZeroingForm(this);
			ResetToForm.Show();
        }

        //*******************
        private void SetPower()
        {
            // CheckLowFreqPowerModeEnable runs first because it sets ExtraMode. In low-frequency
            // power mode "FP" is not sent.
            ResetStatistictValue();
            CheckLowFreqPowerModeEnable();
            if (currentSensor.ExtraMode != GlobalFunctions.SpecialMode.LOW_FREQ_POWER)
            {
                // On failure ConnectState becomes CloseSensorWindow and the method returns before
                // any GUI change.
                if (!SendCommand("FP", "*", false))
                {
                    ConnectState = RenewConnectiontSate.CloseSensorWindow;
                    GlobalFunctions.MessagePopUp("Error changing to Power setting!", ref SensorBufferFile, Text);
                    return;
                }
            }

            WaitChangesEnd();
            AdditionalData3.Visible = false;
            AdditionalData1.Visible = false;
            AdditionalData1.Text = "";
            AdditionalData2.Visible = false;
            AdditionalData2.Text = "";
            // The button label names the mode it will switch to, not the current one.
            SetMeasurementValueButton.Text =  "Energy";
            currentSensor.CurrentUnit = GlobalFunctions.MeasurementUnit.POWER;
            PowerLine.Label.Text =  "Power(W)";
            StatisticTimeChoiceComboBox.SelectedIndex = 0;
            StatisticTimeChoiceComboBox.Enabled = true;
            ThresholdEnergyGroupBox.Visible = false;
            StatisticGroupBox.Enabled = true;

            if (currentSensor.Type == SensorType.PY)
            {
                ReadThreshold();
            }

            // For PD sensors the button toggles low-frequency power. Leaving that mode clears the
            // pulse-width controls and detaches their handlers.
            if (currentSensor.Type == SensorType.PD)
            {
                SetMeasurementValueButton.Visible = true;
                SetMeasurementValueButton.Enabled = true;
                if (currentSensor.ExtraMode == GlobalFunctions.SpecialMode.LOW_FREQ_POWER)
                {
                    SetMeasurementValueButton.Text = "Power";
                    AdditionalData1.Visible = true;
                    AdditionalData1.Text =  "LOW FREQUENCY POWER";
                    GetFreqOfLowFreqPowerMode();
                }
                else
                {
                    SetMeasurementValueButton.Text =  "Low Freq. Power";
                    AdditionalData1.Visible = false;
                    AdditionalData1.Text = ""; 
                    AdditionalData2.Visible = false;
                    AdditionalData2.Text = "";
                    PulseWidthGroupBox.Visible = false;
                    PulseWidthGroupBox.Text =  "Pulse Width";
                    PulseWidthComboBox.Text = "";
                    PulseWidthComboBox.Items.Clear();
                    PulseWidthComboBox.SelectedIndexChanged -= new EventHandler(PulseWidthIndexChanged);
                    PulseWidthComboBox.Leave -= new EventHandler(PulseWidthIndexChanged);
                }
            }

            // For WM sensors ExtraMode becomes WFM_Mode, and the button is rewired from
            // SetMeasurementValueButton_Click to the temperature offset handler.
            if (currentSensor.Type == SensorType.WM)
            {
                currentSensor.ExtraMode = GlobalFunctions.SpecialMode.WFM_Mode;
                Zeroing_ToolStripMenuItem.Enabled = false;
                SetMeasurementValueButton.Text =  "Offset";
                SetMeasurementValueButton.Visible = true;
                SetMeasurementValueButton.Enabled = true;
                SetMeasurementValueButton.Click -= new EventHandler(SetMeasurementValueButton_Click);
                SetMeasurementValueButton.Click += new EventHandler(WMA_TemperatureOffsetChangeEvent);
                WM_GetTemperatureOffset();
                AdditionalData1.Visible = true;
                AdditionalData1.Text = "0.0";
                AdditionalData2.Visible = true;
                AdditionalData2.Text = "0.0";

                AdditionalData3.Visible = true;
               
                AdditionalData3.Text = "0.0";
                calculatorToolStripMenuItem.Visible = true;
            }
        }
        //*******************
        private void SetEnergy()
        {
            ResetStatistictValue();
            // A failed "FE" only shows a popup; unit, labels and threshold stay as they were.
            if (!SendCommand("FE", "*",false))
            {
                GlobalFunctions.MessagePopUp("Error changing to Energy setting!", ref SensorBufferFile, Text);
            }
            else
            {
                WaitChangesEnd();
                // In energy mode the statistics time choice stays usable only for PY sensors.
                StatisticTimeChoiceComboBox.Enabled = currentSensor.Type == SensorType.PY;
                AdditionalData1.Visible = true;
                AdditionalData1.Text ="";
                SetMeasurementValueButton.Text = "Power";
                currentSensor.CurrentUnit = GlobalFunctions.MeasurementUnit.ENERGY;
                PowerLine.Label.Text = "Energy(J)";
                EnergySt = EnergyReadState.IDLE;
                SendCommand("EF", "*");//force energy reading of FW
                ReadThreshold();
            }
        } 

        private void ReadThreshold()
        {
            // The change handler is detached while the combo is refilled, so setting SelectedIndex
            // does not send "ET"/"UT" back to the device. It is attached again at the end.
            ThresholdComboBox.SelectedIndexChanged -= new EventHandler(ThresholdComboBox_SelectedIndexChanged);
            string Ans;
            if (currentSensor.Type != SensorType.PY)
            {
                ThresholdEnergyGroupBox.Visible = true;
                ThresholdComboBox.Items.Clear();
                ThresholdComboBox.Items.Add("LOW");
                ThresholdComboBox.Items.Add("MEDIUM");
                ThresholdComboBox.Items.Add("HIGH");
                SendCommand("ET", "*", out Ans);
                // Digits are tested in order 1, 2, 3, so a reply containing several digits maps to
                // the first match. No match gives LOW.
                if (Ans.Contains("1"))
                {
                    ThresholdComboBox.SelectedIndex = 0;
                }
                else if (Ans.Contains("2"))
                {
                    ThresholdComboBox.SelectedIndex = 1;
                } 
                else if (Ans.Contains("3"))
                {
                    ThresholdComboBox.SelectedIndex = 2;
                }
                else
                {
                    ThresholdComboBox.SelectedIndex = 0;
                }
                StatisticGroupBox.Enabled = false;
            }
            else		//PY sensor
            {
                // The "UT" reply after '*' must hold three numbers (value, max, min), each scaled
                // by 0.01 and rounded. E.g. "* 1500 9000 200" lists "2%".."90%" and selects index
                // 13 ("15%").
                if (SendCommand("UT", "*", out Ans))
                {
                    try
                    {
                        
                        int index = Ans.IndexOf('*');
                        Ans = Ans.Substring(index + 1).Trim();
                        Ans = GlobalFunctions.RemoveDoubleSpaces(Ans);
                        string[] Ans2 = Ans.Split(' ');
                        if (Ans2.Length == 3)
                        {
                            int TreshVal = (int)System.Math.Round(0.01 * Convert.ToInt32(Ans2[0]));
                            int TreshValMAX = (int)System.Math.Round(0.01 * Convert.ToInt32(Ans2[1]));
                            int TreshValMIN = (int)System.Math.Round(0.01 * Convert.ToInt32(Ans2[2]));
                            ThresholdEnergyGroupBox.Visible = true;
                            ThresholdComboBox.Items.Clear();
                            ThresholdComboBox.Text = TreshVal.ToString() + "%";
                            for (int Val = TreshValMIN; Val <= TreshValMAX; Val++)
                            {
                                ThresholdComboBox.Items.Add(Val.ToString() + "%");
                                if (Val == TreshVal)
                                {
                                    ThresholdComboBox.SelectedIndex = Val - TreshValMIN;
                                }
                            }
                        }
                        // Statistics are enabled even when the reply did not have three parts;
                        // parse errors are ignored.
                        StatisticGroupBox.Enabled = true;
                    }
                    catch { }
                }
            }
           
            ThresholdComboBox.SelectedIndexChanged += new EventHandler(ThresholdComboBox_SelectedIndexChanged); 
        }

        private void SetMeasurementValueButton_Click(object sender, EventArgs e)
        {
            // Toggles the unit. In POWER, a PD flips low-frequency mode and then reapplies power,
            // while other sensors go to energy. ENERGY and any other unit go to power.
            switch (currentSensor.CurrentUnit)
            {
                case  GlobalFunctions.MeasurementUnit.POWER:
                    if (currentSensor.Type == SensorType.PD)
                    {
                       // choice is true when low-frequency mode is off, so LowFreqPowerMode is
                       // asked to turn it on.
                       bool choice = currentSensor.ExtraMode != GlobalFunctions.SpecialMode.LOW_FREQ_POWER;
                       if (LowFreqPowerMode(choice))
                       {
                            SetPower();
                       }
                    }
                    else
                    {
                         SetEnergy();
                    }
                    break;

                case  GlobalFunctions.MeasurementUnit.ENERGY:
                    SetPower();
                    break;
                default:
                    SetPower();
                    break;
            }
            // The non-short-circuit & runs both GetSensorProperties and CheckEnergyPowerState even
            // when the first fails.
            if (!(GetSensorProperties() & CheckEnergyPowerState()))
            {
                GlobalFunctions.MessagePopUp("Error changing Energy/Power setting!", ref SensorBufferFile, Text);
            }
        }

        private void CommandStringEntered_KeyDown(object sender, KeyEventArgs e)
        {
            // Pressing Enter in the command box sends it exactly like the button.
            if (e.KeyCode == Keys.Return)
            {
                SendCommandButton_Click(this, new EventArgs());
            }
        }
        public void CloseFilesAndDisconnect(bool CommEn)
        {
            // The disconnect runs before the files close, so its "QU" exchange can still be
            // logged.
            SensorDisconnect(CommEn);
            try
            {
                if (SensorBufferFile != null)
                {
                    SensorBufferFile.Close();
                    SensorBufferFile = null;
                }
                if (SensorDataFileCSV != null)
                {
                    SensorDataFileCSV.Close();
                    SensorDataFileCSV = null;
                }
                if (DebugDataFileCSV != null)
                {
                    DebugDataFileCSV.Close();
                    DebugDataFileCSV = null;
                }
            }
            catch { }
        }

        private void SensorWindow_FormClosed(object sender, FormClosedEventArgs e)
        {
            // ConnectState goes to IDLE before the disconnect, which sends "QU".
            ConnectState = RenewConnectiontSate.IDLE;
            CloseFilesAndDisconnect(true);
            if (GraphsChartOpenned)
            {
                GraphsChart.Close();
            }
        }

        private void ThresholdComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            string comm;
            // Non-PY sends the level number, LOW=1 to HIGH=3. PY converts "15%" to "UT 1500", the
            // inverse of ReadThreshold's 0.01 scaling.
            if (currentSensor.Type != SensorType.PY)
            {
                comm = "ET " + (ThresholdComboBox.SelectedIndex + 1).ToString();
                SendCommand(comm, "*");
            }
            else//PY sensor
            {
                int val = 100 * System.Convert.ToInt32(ThresholdComboBox.Text.Replace("%", ""));
                comm = "UT " + val.ToString();
                SendCommand(comm, "*");
            }
            // The same settle sequence as the other setting changes: energy reset, wait, then GUI
            // reread.
            ResetEnergySM_Thermo();
            WaitChangesEnd();
            ReadSettingAndUpdateGUI();
        }

        private void TestResetButton_Click(object sender, EventArgs e)
        {
            // Sends "RS 8" and expects a reply containing "*", with reconnection on failure.
            SendCommand("RS 8", "*");
        }
    }
}
