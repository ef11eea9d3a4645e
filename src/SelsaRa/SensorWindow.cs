/*
 * Runs one connected measurement device in a Windows Forms window: it opens a serial (COM) or
 * Telnet link, checks that the device answers, reads the head's properties and fills the window's
 * controls from the replies. The constructor drives the whole start-up path: connect, prepare
 * buffer files, check the link, read properties, start measurement, then offer a firmware upgrade
 * and set the graph labels. Each reading method sends a short text command through SendCommand and
 * parses the reply text that follows the '*' marker, word by word. Methods that refill a combo box
 * first detach its SelectedIndexChanged handler and attach it again only after the refill
 * succeeds, so filling the box in code does not send commands back to the device. A small UDP
 * receive loop, used only in debug mode, copies datagram text into the CommandReply box on the UI
 * thread.
 */
using System;
using System.Windows.Forms;
using System.Net.Sockets;
using System.Net;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Drawing;
using ZedGraph;

using System.ComponentModel;
using System.Diagnostics;

using static SelsaRa.GlobalFunctions;

namespace SelsaRa
{
    public partial class SensorWindow : Form
    {
        #region Graphs
        /// <summary>
        /// Graph series for the chart window. The constructor later rewrites PowerLine's label to
        /// "Power(W)" or "Energy(J)" according to the sensor type and measurement unit.
        /// </summary>
        public LineItem PowerLine = new LineItem("Power(W)");
        public LineItem FlowRateLine = new LineItem("Flow(Liter/min)");
        public LineItem TempInLine = new LineItem("T:In(°C)");
        public LineItem TempOutLine = new LineItem("T:Out(°C)");
        public LineItem TempDeltaLine = new LineItem("T:Out-In(°C)");

        public bool FirstPointFlag = true;
        private DateTime StartGraph = new DateTime();
        private bool GraphsChartOpenned = false;

        #endregion Graphs

        #region Class variables

        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Set once by the constructor from its ID argument; the getter and setter read and write
        /// the id field directly.
        /// </summary>
        public int Id
        {
            get { return id; }
            set { id = value; }
        }

        /// <summary>
        /// Holds everything parsed from the head: type, name, serial number, energy capability,
        /// ranges, wavelength list and index table, filter and diffuser flags, and pyro
        /// coefficients. The reading methods below fill it in place.
        /// </summary>
        public Sensor currentSensor = new Sensor();

        /// <summary>
        /// Parsed from the second word of the "II" reply by ReadHeadInformation; set to 0 when that
        /// word is not a whole number.
        /// </summary>
        public long DeviceSN = 0;
        public WFA_Limits WFAlimits = new WFA_Limits();


        public DeviceState deviceSt = DeviceState.IDLE;

        /// <summary>
        /// Receive buffer for UDP datagrams. UDP_Receive decodes the text from it, then replaces it
        /// with a new 1024-byte array before arming the next receive.
        /// </summary>
        byte[] byteData = new byte[1024];

        #endregion Class variables

        #region Enums

        //Device State
        public MainWindow.DeviceMode DeviceMode = MainWindow.DeviceMode.APPLICATION;
        public MainWindow.DeviceClass DeviceClass = MainWindow.DeviceClass.EA1;

        /// <summary>
        /// Stays 0 until the device reports its firmware version; the upgrade prompt in the
        /// constructor only appears when this is above 0.
        /// </summary>
        public double DeviceVersion = 0;

        #endregion Enums

        #region Measurement variables
        //Statistic Variables
        double[] StatisticCurrentValueArray = new double[MAXIMUM_LENGTH_FOR_STATISTIC_ARRAY];
        long[] StatisticTime_us_StepsArray = new long[MAXIMUM_LENGTH_FOR_STATISTIC_ARRAY];

        int StatisticArrayPointer = 0;

        Timer TimerStartMeasuremen = new Timer();

        public bool CommandProcedureAct = false;
        bool BufferFileActFailed = false;
        RenewConnectiontSate ConnectState = RenewConnectiontSate.IDLE;

        public bool TelnetEchoEnFlag = false;
        public bool TestMode = false;

        public bool NeedRestartSensorWindows = false;
        /// <summary>
        /// Caps the constructor's connect loop at two passes. Only the fall-through path after a
        /// failed property read decrements it (2 → 1 → 0); every other failure returns at once.
        /// </summary>
        uint TryConnectAgain = 2;
        #endregion Measurement variables

        public GlobalFunctions GF = new GlobalFunctions();
        public string AboutText = "";

        Timer TimerFileFlush = new Timer();
        DateTime StatisticOldTime = DateTime.Now;
        DateTime MeasuringOldTime = DateTime.Now;
        int DisplayDigits = 3;
        bool InformationPopMessageAct = false;
        DeviceState StateBeforeReconnect = DeviceState.IDLE;
        DateTime TimeStampForFreq = new DateTime(0);
        int TicksWithoutPulses = 2;
        int TurboModeCounter = 0;
        double T_IN_Current = 0;
        double T_OUT_Current = 0;
        double FLOW_Current = 0;
        bool FirstTimePrintFlag = true;
        bool FirstTimeMeasFlag = true;
        ushort CommandIndicatorCounter = 0;
        int ShotCounter = 0;
        bool TestSpeedFlag = false;
        long numOfChar = 0;
        double freq = 0;
        uint dTime_uS = 0;
        uint oldTS = 0;
        uint oldIndex = 0;
        ulong dTimeFreqCalc = 0;
        uint dPulsesFreqCalc = 0;
        uint ReceivedBytesCount = 0;
        DateTime TimeOld = DateTime.Now;
        DateTime UpdateLabel = DateTime.Now;
        int MaxPoinInSecond = 200;
        int max_buff = 0;
        List<byte> ReceivedRawData = new List<byte>();
        int TimeWithoutData = 0;
        bool BH_ON = false;
        int dTemperature_offset = 0;

        #region Constructor

        /// <summary>
        /// The res argument reports whether the window ended up connected. It is false on a ping
        /// failure, a buffer-file failure, a Telnet failure, a device that stays silent, or a
        /// Cancel in the boot-mode prompt; the window is closed in each of those cases.
        /// </summary>
        public SensorWindow(string InterfaceAddress, int IP_PortNumberTelnet, int ID, int baud_rate, out bool res)
        {
            res = true;
            // Continuous sending is switched off in the sensor state before any connection is
            // made.
            currentSensor.CS_Mode = ContinuousSendMode.NO_Continuous;
            this.Id = ID;      //Have to Be declared only in the SensorWindows constructor

            this.DeviceInterfaceAddress = InterfaceAddress;//Have to Be declared only in the SensorWindows constructor

            this.DevicePortNumberIP_Telnet = IP_PortNumberTelnet;//Have Be declared only in the SensorWindows constructor
            this.InitializeComponent();

            calculatorToolStripMenuItem.Visible = false;
            //In Windows XP the groupBox situated exactly on the top of the form is getting not the right size. 
            //in case of 600 height it again/still shows 701 height, in order to correct this the window's size
            //is changed manually and the groupBox gets the right size; but for this the graphs must not appear
            if (!GlobalFunctions.DebugModeEn)
            {
                DebugTestGroupBox.Visible = false;
                // Removes the debug box's height plus 5 pixels from the window. For example, a
                // 120-pixel box makes the window 125 pixels shorter.
                Size = new Size(Size.Width, Size.Height - DebugTestGroupBox.Size.Height - 5);
            }
            else
            {
                // Only reachable in debug mode: the address "fake" returns success with no link at
                // all.
                if (InterfaceAddress == "fake")
                {
                    res = true;
                    return;
                }

                DebugTestGroupBox.Visible = true;

                UDP_SensorOptionsGroupBox.Visible = true;

            }

            while (TryConnectAgain != 0)
            {
                //Connect all values reset to default values
                res = true;//Have to Be declared only in the SensorWindows constructor

                // Any address that contains "COM" is treated as a serial port, which has no Telnet
                // port (set to 0). Every other address is handled as Telnet.
                if (InterfaceAddress.Contains("COM"))
                {

                    this.DeviceInterfaceAddress = InterfaceAddress;//Have Be declared only in the SensorWindows constructor
                    this.DevicePortNumberIP_Telnet = 0;//Have Be declared only in the SensorWindows constructor
                    TypeOfConnection = ConnectionType.RS232_USB;

                    ComPortConn = new ComPortClassFunctions(baud_rate);
                    ComPortConn.ComPortEnable(this.DeviceInterfaceAddress, true);
                }
                else
                    TypeOfConnection = ConnectionType.EthernetTelnet;

                // The ping check runs only for Telnet links. A failure ends the constructor at
                // once with no second attempt.
                if (TypeOfConnection == ConnectionType.EthernetTelnet && CheckConnectionsPing(InterfaceAddress) == false)
                {
                    String InfoMessage = "IP not responding!\n(Incorrect IP for this network, or IP already used)";
                    if (MainWindow.GlobalLogFile != null)
                    {
                        MainWindow.GlobalLogFile.WriteLine(InfoMessage);
                    }
                    MessageBox.Show(InfoMessage, DeviceInterfaceAddress, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    Close();
                    res = false;
                    return;
                }

                // The buffer files are prepared before the Telnet connection is opened, so a file
                // failure never leaves a socket open.
                if (!PrepareBufferFilesAndBeckupOld())
                {
                    CloseFilesAndDisconnect(false);
                    Close();
                    res = false;
                    return;
                }

                if (TypeOfConnection == ConnectionType.EthernetTelnet && !StartConnection())
                {
                    String InfoMessage = "Telnet Connection Failed! (May be busy)";
                    if (MainWindow.GlobalLogFile != null)
                    {
                        MainWindow.GlobalLogFile.WriteLine(InfoMessage);
                    }

                    MessageBox.Show(InfoMessage, DeviceInterfaceAddress, MessageBoxButtons.OK, MessageBoxIcon.Error);

                    CloseFilesAndDisconnect(false);
                    Close();
                    res = false;
                    return;
                }

                // If the first link check fails, the code disconnects, reconnects once and checks
                // again. CheckConnection_HP is only called the second time if the reconnect
                // succeeded, and both must pass for the constructor to continue.
                if (!CheckConnection_HP())
                {
                    bool StartConnProc = false, ContHP = false;
                    SensorDisconnect(false);

                    StartConnProc = StartConnection();
                    if (StartConnProc)
                        ContHP = CheckConnection_HP();
                    if (!(ContHP && StartConnProc))
                    {
                        String InfoMessage = "Mivelin device not responding";
                        if (MainWindow.GlobalLogFile != null)
                        {
                            MainWindow.GlobalLogFile.WriteLine(InfoMessage);
                        }

                        MessageBox.Show(InfoMessage, DeviceInterfaceAddress, MessageBoxButtons.OK, MessageBoxIcon.Error);

                        CloseFilesAndDisconnect(false);
                        Close();
                        res = false;
                        return;
                    }

                }

                if (res)
                {
                    // The result of ReadSensorProperty decides between the start-communication
                    // block and the retry path below. ConnectState is only set to enabled when the
                    // device is in application mode and a head is present.
                    res = ReadSensorProperty();
                    if (ApplicationModeAndSensorPresentQuery())
                    {
                        ConnectState = RenewConnectiontSate.ConnectionEnable;
                    }
                }

                if (res)
                {
                    #region Start communication

                    // Telnet echo is switched on, the window title is written as the first line of
                    // each open CSV file, and only then does measurement start.
                    TelnetEchoEnable(true);
                    if (SensorDataFileCSV != null) SensorDataFileCSV.WriteLine(this.Text);
                    if (DebugDataFileCSV != null) DebugDataFileCSV.WriteLine(this.Text);
                    StartMeasurementFunc();

                    String UploadingFileName;
                    double MaxVersion = 0;
                    String devName = "";

                    // Picks the firmware-file name prefix for the device class. Any class not
                    // listed leaves devName empty.
                    switch (DeviceClass)
                    {
                        case MainWindow.DeviceClass.UAE:
                            devName = "UAEA";
                            break;
                        case MainWindow.DeviceClass.EA1:
                            devName = "EA1A";
                            break;
                        case MainWindow.DeviceClass.WFA:
                            devName = "WFA_A";
                            break;
                        case MainWindow.DeviceClass.WFM:
                            devName = "WFMA";
                            break;

                    }

                    if (DeviceMode == MainWindow.DeviceMode.APPLICATION)
                    {
                        CheckMaxEnableFirmwareVersionFile(devName, out MaxVersion, out UploadingFileName, false);
                        // An upgrade is offered only when a newer file exists and the device
                        // version is known. For example, file 2.10 with device 2.05 prompts;
                        // device version 0 never prompts.
                        if (MaxVersion > DeviceVersion && DeviceVersion > 0)
                        {
                            DialogResult dr = MessageBox.Show("Found new firmware version " + MaxVersion.ToString("0.00") + "\nDevice firmware version is " + DeviceVersion.ToString("0.00") + "\nUpgrade firmware now?",
                                                  InterfaceAddress, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
                            if (dr == DialogResult.Yes)
                            {
                                StartUpgrade(false); 
                            }
                            else
                            {

                            }
                        }
                    }
                    else
                    {
                        // In boot mode, Yes starts an upgrade in boot mode, No keeps the window in
                        // boot mode, and Cancel sets res to false, closes the files and link, and
                        // closes the form.
                        DialogResult dr = MessageBox.Show("Warning: Device is in Boot Mode. \n\n" +
                                                    "Please try the following:\n\n" +
                                                    "1. Press \"Cancel\", disconnect power from the device and then restore power.Then try to reconnect to device – if you see the same warning message again, proceed to step 2.\n\n" +
                                                    "2. To upgrade device firmware, press \"Yes\"\n\n" +
                                                    "3. To continue in Boot Mode, press \"No\""
                                                   , InterfaceAddress, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
                        if (dr == DialogResult.Yes)
                        {
                            StartUpgrade(true);
                        }
                        else
                        {
                            if (dr == DialogResult.No)
                            {

                            }
                            else
                            {
                                res = false;
                                CloseFilesAndDisconnect(false);
                                Close();
                            }
                        }
                    }

                    OpenUserManual.Visible = true;
                    // The chart button is enabled only when the graph chart is not already open.
                    // An open chart has its title hidden and its data reset for the new
                    // connection.
                    OpenChartButton.Enabled = !GraphsChartOpenned;


                    if (GraphsChartOpenned)
                    {
                        #region GraphsChart
                        GraphsChart.myGraphControl.GraphPane.Title.IsVisible = false;
                        GraphsChart.ResetChart();
                        GraphsChart.myGraphControl.Refresh();
                        #endregion GraphsChart
                    }

                    // WM sensors always plot power. Other sensors plot energy only when the
                    // current unit is ENERGY.
                    switch (currentSensor.Type)
                    {
                        case SensorType.WM:
                            {
                                PowerLine.Label.Text = "Power(W)";
                            }
                            break;


                        default:
                            {
                                switch (currentSensor.CurrentUnit)
                                {
                                    case GlobalFunctions.MeasurementUnit.ENERGY:
                                        {
                                            PowerLine.Label.Text = "Energy(J)";
                                        }
                                        break;
                                    default:
                                        {
                                            PowerLine.Label.Text = "Power(W)";
                                        }
                                        break;
                                }
                            }//defaul body
                            break;
                    }

                    #endregion
                    // A successful pass leaves the constructor here, so the retry loop only
                    // repeats after a failed property read.
                    return;
                }

                // A failed pass shows a popup, marks the title and the value label as not
                // connected, closes the files and link, and uses up one attempt.
                GlobalFunctions.MessagePopUp("Connection Unsuccessful!", ref SensorBufferFile, this.Text);
                this.Text = "NOT CONNECTION (" + InterfaceAddress.ToString() + ")";
                MeasurementValueLabel.Text = "NOT CONN.";
                CloseFilesAndDisconnect(false);
                TryConnectAgain--;
            }
        }
        #endregion

        #region UDP For Debug
        #region UDP Functions

        /// <summary>
        /// Binds local UDP port 11000 on any interface, aims at port 11000 of the device address,
        /// and starts the asynchronous receive chain. IPAddress.Parse throws on a non-IP address,
        /// such as a COM port name; that exception is caught and the method returns false. The
        /// error box is shown only when a global log file exists.
        /// </summary>
        public bool UDP_CreateSocket()
        {
            try
            {
                UDP_Socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                IPAddress RemoteIP = IPAddress.Parse(this.DeviceInterfaceAddress);
                UDP_EndPoint = new IPEndPoint(RemoteIP, 11000);
                UDP_Socket.Bind(new IPEndPoint(IPAddress.Any, 11000));

                UDP_Socket.BeginReceiveFrom(byteData, 0, byteData.Length, SocketFlags.None, ref UDP_EndPoint, new AsyncCallback(UDP_Receive), null);
                return true;
            }
            catch (Exception exp)
            {
                if (MainWindow.GlobalLogFile != null)
                {
                    MessageBox.Show(exp.Message, "Create UDP ", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                return false;
            }
        }

        /// <summary>
        /// Completion callback for an asynchronous UDP send. Any exception from EndSend is reported
        /// in a message box only when the global log file exists.
        /// </summary>
        private void UDP_Send(IAsyncResult ar)
        {

            try
            {
                UDP_Socket.EndSend(ar);

            }
            catch (Exception exp)
            {
                if (MainWindow.GlobalLogFile != null)
                {
                    MessageBox.Show(exp.Message, "UDP Send", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }


        }
        /// <summary>
        /// Runs on the UI thread through BeginInvoke, because the receive callback runs on a worker
        /// thread and cannot touch controls.
        /// </summary>
        private void UDP_CommnadReplyPrint()
        {
            CommandReply.Text = UDP_ReplyText;
        }

        /// <summary>
        /// Decodes each datagram with the system default encoding and hands the text to the UI
        /// thread. It then arms the next receive with a fresh buffer, so the loop continues one
        /// datagram at a time.
        /// </summary>
        private void UDP_Receive(IAsyncResult ar)
        {
            try
            {
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                int messageLength = UDP_Socket.EndReceiveFrom(ar, ref from);
                UDP_ReplyText = Encoding.Default.GetString(byteData, 0, messageLength);
                BeginInvoke((MethodInvoker)UDP_CommnadReplyPrint);
                byteData = new byte[1024];

                UDP_Socket.BeginReceiveFrom(byteData, 0, byteData.Length, SocketFlags.None, ref UDP_EndPoint, new AsyncCallback(UDP_Receive), null);
            }
            catch (ObjectDisposedException)
            { }
            catch (Exception exp)
            {
                if (MainWindow.GlobalLogFile != null)
                {
                    MessageBox.Show(exp.Message, "UDP : Receive" + byteData.ToString(), MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }


        }



        #endregion
        #endregion

        #region Sensor reading processes

        #region ReadAll

        /// <summary>
        /// True only when the device is in application mode and a head is attached. The constructor
        /// uses this to decide whether to enable the connection state.
        /// </summary>
        public bool ApplicationModeAndSensorPresentQuery()
        {
            return (this.DeviceMode == MainWindow.DeviceMode.APPLICATION) && (this.currentSensor.Type != SensorType.NO_HEAD);
        }

        /// <summary>
        /// Serial links report whether the port is open. For Telnet, any exception while asking the
        /// link status counts as disconnected.
        /// </summary>
        public bool CheckLinkConnectionStatus()
        {
            if (TypeOfConnection == ConnectionType.RS232_USB)
            {
                return ComPortConn.IsOpen();
            }
            else
            {
                try
                {
                    return TelnetConn.ConnectionStatus();
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Sends "AW". After '*', the reply is either "CONTINUOUS min max index wl..." or "DISCRETE
        /// index wl...". The method fills the wavelength combo, ListWLs and LUT_for_WL_index, and
        /// returns false when the reply has an unknown format or the item count does not match.
        /// </summary>
        public bool ReadWavelengths()
        {
            currentSensor.LUT_for_WL_index = new int[15];
            string discrete = "DISCRETE";
            string continuous = "CONTINUOUS";
            int startWLindex = 0;
            string curData;
            string[] words = new string[15];
            int CountVisibleWLs = 0;
            int WL_FirstWord = 1;

            // Detached so that clearing and refilling the combo does not fire
            // ChangeWavelengthEvent. It is attached again only at the end of a successful read;
            // every early return, including the N/A case, leaves it detached.
            WavelengthsChoiceComboBox.SelectedIndexChanged -= ChangeWavelengthEvent;


            if (!SendCommand("AW", "*", out curData))
            {
                return false;
            }
            try
            {
                // "N/A" means the head has no selectable wavelength: the combo is disabled and the
                // method succeeds without building a list.
                if (curData.Contains("N/A"))
                {
                    currentSensor.CurveTypeWL = WL_CurveType.NONE;
                    WavelengthsChoiceComboBox.Text = "N/A";
                    WavelengthsChoiceComboBox.Enabled = false;
                    WavelengthsChoiceComboBox.SelectedIndexChanged -= ChangeWavelengthEvent;

                    return true;
                }

                int index = curData.IndexOf('*');
                // The text after the first '*' is trimmed and passed through RemoveDoubleSpaces
                // before it is split on single spaces, so that each word is one token.
                curData = curData.Substring(index + 1).Trim();
                curData = RemoveDoubleSpaces(curData);
                words = curData.Split(' ');
                startWLindex = 0;
                //check if is continuous or discrete
                if (words[startWLindex].Contains(continuous))
                {
                    startWLindex = 3;
                    // Example: "* CONTINUOUS 190 1100 2 355 532 1064" gives WL_MIN 190, WL_MAX
                    // 1100, a current index of 2 (read from words[3]), and room for 6 stored
                    // wavelengths.
                    currentSensor.WL_MIN = Convert.ToInt32(words[1]);
                    currentSensor.WL_MAX = Convert.ToInt32(words[2]);
                    currentSensor.CurveTypeWL = WL_CurveType.CONTINUOUS;
                    currentSensor.WL_MaxNumber = 6;
                }
                else
                    if (words[startWLindex].Contains(discrete))
                    {
                        startWLindex = 1;
                        currentSensor.WL_MIN = 0;
                        currentSensor.WL_MAX = 0;
                        currentSensor.CurveTypeWL = WL_CurveType.DISCRETE;
                        currentSensor.WL_MaxNumber = 5;
                    }
                    else
                    {
                        return false;
                    }

                // The device index is 1-based (WL_FirstWord = 1). GotWLs is the word count minus
                // two, e.g. 7 words give 5.
                currentSensor.WL_CurrentIndex = Convert.ToInt32(words[startWLindex]);
                int GotWLs = words.Length - 2;

                // When the current index is too high, the device is told to select index GotWLs.
                // For example, "* DISCRETE 4 355 532 1064" has 5 words, so GotWLs is 3; because 4
                // − 1 ≥ 2, "WI 3" is sent and 3 is stored.
                if ((currentSensor.WL_CurrentIndex - WL_FirstWord) >= GotWLs - 1)
                {
                    int NewWL_Ind = GotWLs - 1 + WL_FirstWord;
                    SendCommand("WI " + NewWL_Ind.ToString(), "*", true);
                    currentSensor.WL_CurrentIndex = NewWL_Ind;
                }

                int RealSelectedIndex = currentSensor.WL_CurrentIndex - WL_FirstWord;
                startWLindex += 1;



                WavelengthsChoiceComboBox.Items.Clear();
                int WL_LastIndex = 0;

                currentSensor.ListWLs = new List<string>();
                for (int i = startWLindex; i < words.Length; i++)
                {
                    string curWord = words[i];
                    try
                    {
                        if (currentSensor.CurveTypeWL == WL_CurveType.CONTINUOUS)
                        {
                            Int32 wlVal = Convert.ToInt32(curWord);
                            if ((wlVal > currentSensor.WL_MAX) || (wlVal < currentSensor.WL_MIN))
                            {
                                // In continuous mode, a wavelength outside WL_MIN..WL_MAX is shown
                                // with a leading "_". Words that are not numbers fall into the
                                // catch and are kept unchanged.
                                curWord = "_" + words[i]; //If out of range add mark
                            }
                        }
                        else
                        {
                            curWord = words[i];
                        }
                    }
                    catch
                    {
                        curWord = words[i]; //No special actions for characters error
                    }



                    currentSensor.ListWLs.Add(curWord);
                    // "NONE" entries stay in ListWLs but get no combo item. The index table maps
                    // each combo position to the device's 1-based slot; for example, "355 NONE
                    // 1064" gives a table starting [1, 3].
                    if (!curWord.Contains("NONE"))
                    {
                        currentSensor.LUT_for_WL_index[WL_LastIndex++] = i - startWLindex + WL_FirstWord; //The first wavelength has number one and not zero
                        WavelengthsChoiceComboBox.Items.Add(curWord);
                    }
                }

                currentSensor.WL_LastIndex = WL_LastIndex;


                //Read memory positions controls
                //
                if (currentSensor.CurveTypeWL == WL_CurveType.CONTINUOUS)
                {

                    // Extra action entries for continuous heads: Add while fewer than WL_MaxNumber
                    // (6) are stored, Modify when at least one exists, and Remove when more than
                    // one exists. In the 190–1100 example, three wavelengths get all three
                    // entries.
                    string Add = "Add...";
                    string Modify = "Modify...";
                    string Remove = "Remove...";

                    if (currentSensor.WL_LastIndex < currentSensor.WL_MaxNumber)
                    {
                        WavelengthsChoiceComboBox.Items.Add(Add);
                        CountVisibleWLs++;
                    }


                    if (currentSensor.WL_LastIndex > 0)
                    {
                        WavelengthsChoiceComboBox.Items.Add(Modify);
                        CountVisibleWLs++;
                    }

                    if (currentSensor.WL_LastIndex > 1)
                    {
                        WavelengthsChoiceComboBox.Items.Add(Remove);
                        CountVisibleWLs++;
                    }
                }

                WavelengthBox.Visible = WavelengthsChoiceComboBox.Items.Count != 0;
                // The combo must hold exactly the wavelengths that are shown plus the action
                // entries; for example, 3 + 3 = 6. Any other count fails the read.
                if (WavelengthsChoiceComboBox.Items.Count != currentSensor.WL_LastIndex + CountVisibleWLs)
                {
                    return false;
                }
                // The selected text comes from the raw word list by RealSelectedIndex, so that
                // "NONE" gaps before the selection do not shift it. In the example this is
                // words[5] = "532".
                WavelengthsChoiceComboBox.Text = (WavelengthsChoiceComboBox.Items.Count == 0) ? " " : words[startWLindex + RealSelectedIndex];

            }
            catch
            {
                return false;
            }

            WavelengthsChoiceComboBox.SelectedIndexChanged += ChangeWavelengthEvent;

            return true;
        }

        /// <summary>
        /// Sends "HC S". A failure always shows "Not Saved", while the "Saved" popup appears only
        /// when SavedMessageEn is true.
        /// </summary>
        public bool SaveCurrentState(bool SavedMessageEn)
        {
            if (!SendCommand("HC S", "*"))
            {
                GlobalFunctions.MessagePopUp("Not Saved", ref SensorBufferFile, this.Text);
                return false;
            }

            if (SavedMessageEn)
            {
                GlobalFunctions.MessagePopUp("Saved", ref SensorBufferFile, this.Text);
            }
            return true;
        }

        /// <summary>
        /// Sends "AR". After '*', the reply holds the selected range index followed by the range
        /// names, which fill RangeChoice. AUTO_RangeEn is set when the reply contains "AUTO".
        /// </summary>
        private bool ReadRanges()
        {
            string curData;
            string[] resultArray = new string[10];
            int pos = 0;
            currentSensor.AUTO_RangeEn = false;
            // The handler is detached while the range combo is refilled, and attached again only
            // when the whole parse succeeds.
            this.RangeChoice.SelectedIndexChanged -= new System.EventHandler(ChangeRangeEvent);
            if (!SendCommand("AR", "*", out curData))
                return false;
            try
            {
                currentSensor.AUTO_RangeEn = curData.Contains("AUTO");

                int index = curData.IndexOf('*');
                curData = curData.Substring(index + 1);
                curData = curData.Trim();
                int ind;
                int start_pos;
                ind = curData.IndexOf(' ');
                // If the reply has no space after the index, the combo is left as it was and the
                // method still continues to the scale step.
                if (ind > 0)
                {
                    start_pos = (currentSensor.AUTO_RangeEn) ? -1 : 0;
                    // With AUTO present, start_pos is −1, so the device's index is shifted up by
                    // one. For example, index 2 selects item 3 with AUTO and item 2 without it.
                    pos = -start_pos + Convert.ToInt32(curData.Substring(0, ind).Trim());
                    curData = curData.Substring(ind + 1);

                    curData = RemoveDoubleSpaces(curData);
                    resultArray = curData.Split(' ');


                    RangeChoice.Items.Clear();
                    RangeChoice.Items.AddRange(resultArray);
                    RangeChoice.SelectedIndex = pos;
                }



                //Maximum Current Range
                currentSensor.MaxValueCurrentScale = 200000;
                // The scale defaults to 200000. In WFM mode it becomes the selected range name
                // read in engineering format as Num·10^Exp, e.g. Num 2, Exp 3 → 2000. A parse
                // error keeps the default.
                switch (currentSensor.ExtraMode)
                {
                    case GlobalFunctions.SpecialMode.WFM_Mode:
                        {
                            double Num, Exp;
                            string curResultSplit;
                            try
                            {
                                curResultSplit = resultArray[pos];
                                GlobalFunctions.FromEngineeringFormatToVal(curResultSplit, out Num, out Exp);
                                currentSensor.MaxValueCurrentScale = Num * Math.Pow(10, Exp);

                            }
                            catch
                            { }
                        }
                        break;


                    default:
                        {

                        }
                        break;

                }
            }
            catch
            { return false; }
            // Update event-handler:
            this.RangeChoice.SelectedIndexChanged += new System.EventHandler(ChangeRangeEvent);
            return true;
        }

        /// <summary>
        /// Sends "II", drops the first two reply characters, removes empty words (Remove takes out
        /// one "" per call until none are left) and returns the second word. It returns "" when the
        /// command or the parse fails.
        /// </summary>
        public string ReadUserDeviceSerialN()
        {
            string SNval = "";
            string curData = "";
            if (SendCommand("II", "*", out curData))
            {
                try
                {
                    List<string> words = curData.Substring(2).Split(' ').ToList(); //remove  <CR> <LF> *  characters and split into words
                    while (words.Remove(""))
                    { }//remove all empty entries 

                    SNval = words[1];
                }
                catch
                { }

            }
            return SNval;
        }


        /// <summary>
        /// Sends "DN" without expecting a '*'. "NOT DEFINED" or "?UC" give an empty name; otherwise
        /// carriage returns are stripped and the first character is dropped.
        /// </summary>
        public string ReadUserDeviceName()
        {
            string curData = "";
            if (!SendCommand("DN", "", out curData))
            {
                return "";
            }
            else
            {
                if (curData.Contains("NOT DEFINED") || curData.Contains("?UC"))
                {
                    return "";
                }
                else
                {
                    curData = curData.Replace("\r", "");
                    return (curData.Substring(1) == "") ? "" : curData.Substring(1);
                }
            }



        }

        /// <summary>
        /// The window title is AboutText with every line break removed, so the multi-line about
        /// text fits on one caption line.
        /// </summary>
        private void SetCaptionString()
        {
            string str = AboutText;

            str = str.Replace("\n", "");
            str = str.Replace("\r", "");
            this.Text = str;
        }

        /// <summary>
        /// Builds AboutText from the device name, serial number, firmware version and address. It
        /// then sends "HI", whose words are head id, head serial number, head name and a
        /// hexadecimal channel flag. Any exception inside returns false.
        /// </summary>
        public bool ReadHeadInformation()
        {
            try
            {
                string curData;
                string res = ReadUserDeviceSerialN();
                try
                {
                    this.DeviceSN = Convert.ToInt64(res);
                }
                catch
                {
                    this.DeviceSN = 0;
                }
                AboutText = ReadUserDeviceName() + " (S/N:" + res + ") (F/W:" + DeviceVersion.ToString("0.00") + ") \n\r" +
                                          "Address: " + DeviceInterfaceAddress;

                SetCaptionString();

                string headID = "";
                string HeadFlag = "0";
                string HeadName = "";
                string HeadChannelFlag = "0";
                string curSensorInfo = "";

                if (!SendCommand("HI", "*", out curData))
                    return false;

                // If the HI reply has too few words, the defaults are kept: an empty id and name,
                // and "0" for the serial number and the flag.
                try
                {
                    List<string> words = curData.Substring(2).Split(' ').ToList(); //remove  <CR> <LF> *  characters and split into words
                    while (words.Remove(""))
                    { }//remove all empty entries 

                    headID = words[0];
                    HeadFlag = words[1];
                    HeadName = words[2];
                    HeadChannelFlag = words[3];
                }
                catch
                {
                    
                }


                this.currentSensor.Name = HeadName;

                // A serial-number word that is not a number throws here; the outer catch turns
                // that into a false return.
                this.currentSensor.SerialNumber = Convert.ToInt64(HeadFlag);
                curSensorInfo = " \n\rSensor: " + this.currentSensor.Name + " (S/N: " + this.currentSensor.SerialNumber.ToString() + ")";

                // "TH", "SI", "PY" and "XX" map to thermal, photodiode, pyro and no head. Any
                // other id is treated as thermal.
                switch (headID)
                {
                    case "TH":
                        this.currentSensor.Type = SensorType.TH;
                        break;
                    case "SI":
                        this.currentSensor.Type = SensorType.PD;
                        break;
                    case "PY":
                        this.currentSensor.Type = SensorType.PY;
                        break;
                    case "XX":
                        this.currentSensor.Type = SensorType.NO_HEAD;
                        break;
                    default:
                        this.currentSensor.Type = SensorType.TH;
                        break;
                }

                // A thermal head on a WFA or WFM device class is handled as a WM sensor.
                if (this.currentSensor.Type == SensorType.TH && (DeviceClass == MainWindow.DeviceClass.WFA || DeviceClass == MainWindow.DeviceClass.WFM))
                {
                    this.currentSensor.Type = SensorType.WM;
                }

                // With no head attached, the range, wavelength, statistic and setup controls are
                // hidden and the method returns success before the energy check.
                if (this.currentSensor.Type == SensorType.NO_HEAD)
                {
                    this.RangeBox.Visible = false;
                    this.WavelengthBox.Visible = false;

                    this.SaveStartUpButton.Visible = false;
                    this.MeasurementValueLabel.Text = "NO HEAD";

                    AboutText += " \n\rNO HEAD";
                    SetCaptionString();
                    this.StatisticGroupBox.Visible = false;
                    this.SetupGroupBox.Visible = false;
                    return true;

                }
                else
                {
                    AboutText += curSensorInfo;
                    SetCaptionString();
                }


                #region Check energy mode

                // The flag is parsed as hex and its low three bytes are combined; bit 1 (value 2)
                // marks energy capability. For example, flag "3" enables energy and flag "1" does
                // not.
                Byte[] HdataByte = BitConverter.GetBytes(Convert.ToUInt64(HeadChannelFlag, 16));
                int Channel = HdataByte[0] + (HdataByte[1] << 8) + (HdataByte[2] << 16);
                int energyEnable = 1 << 1;
                if ((Channel & energyEnable) == energyEnable)
                {
                    this.SetMeasurementValueButton.Visible = true;
                    this.SetMeasurementValueButton.Enabled = true;
                    this.currentSensor.EnergyEnable = true;
                }
                else
                {
                    this.currentSensor.EnergyEnable = false;
                    this.SetMeasurementValueButton.Visible = false;
                }
                #endregion Check energy mode

                if (this.DeviceMode == MainWindow.DeviceMode.BOOT)
                    return true;

                return CheckEnergyPowerState();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// For heads that can measure energy, this sends "MM" and selects power for a "*2" reply or
        /// energy for a "*3" reply. Any other reply switches the device to power with "MM 2" and
        /// turns energy off.
        /// </summary>
        public bool CheckEnergyPowerState()
        {
            //Actions only if energy enable
            if (this.currentSensor.EnergyEnable)
            {
                string curData;
                int time;
                // A failed "MM" returns false except on WM sensors, which go on to parse whatever
                // reply text they received.
                if (!SendCommand("MM", "*", out curData, out time, false, false))
                {
                    if (currentSensor.Type != SensorType.WM)
                        return false;
                }

                // A reply without '*' counts as 0 and takes the default branch. A '*' followed by
                // text that is not a number throws out of this method.
                switch (curData.StartsWith("*") ? Convert.ToUInt32(curData.Substring(1)) : 0)
                {
                    case 2:
                        this.SetPower();
                        break;
                    case 3:
                        this.SetEnergy();
                        break;
                    default:
                        if (!SendCommand("MM 2", "*", out curData, out time, false, false))
                        {
                        }
                        this.SetPower();
                        this.currentSensor.EnergyEnable = false;
                        this.SetMeasurementValueButton.Visible = false;
                        break;
                }
            }
            else
            {
                if (this.currentSensor.Type != SensorType.NO_HEAD)
                {
                    this.currentSensor.EnergyEnable = false;
                    this.SetMeasurementValueButton.Visible = false;
                    this.SetPower();
                }
            }

            return true;
        }

        /// <summary>
        /// Sends "DQ" and ignores whether the command succeeded. The diffuser box is shown only
        /// when the reply contains "OUT IN"; for example, "* 2 OUT IN" selects "IN", because the
        /// device position is 1-based.
        /// </summary>
        private bool ReadDiffuser()
        {

            string curData;

            SendCommand("DQ", "", out curData);
            ChoiceFilterComboBox.SelectedIndexChanged -= new System.EventHandler(this.ChoiseFilterSt_SelectedIndexChanged);

            currentSensor.DiffuserEN = false;
            FilterGroupBox.Visible = false;
            // Without "OUT IN", the filter box stays hidden, DiffuserEN stays false and the method
            // still succeeds.
            if (curData.Contains("OUT IN"))
            {
                try
                {

                    int index = curData.IndexOf('*');
                    curData = curData.Substring(index + 1);
                    curData = curData.Trim();
                    int ind = curData.IndexOf(' ');
                    int pos = Convert.ToInt32(curData.Substring(0, ind).Trim());
                    curData = curData.Substring(ind + 1);

                    curData = RemoveDoubleSpaces(curData);
                    string[] resultSplit = curData.Split(' ');

                    ChoiceFilterComboBox.Items.Clear();
                    ChoiceFilterComboBox.Items.Add(resultSplit[0]);
                    ChoiceFilterComboBox.Items.Add(resultSplit[1]);
                    ChoiceFilterComboBox.SelectedIndex = pos - 1;
                    FilterGroupBox.Text = "Diffuser";
                    FilterGroupBox.Visible = true;
                    this.currentSensor.DiffuserEN = true;

                    // Update event-handler:
                    this.ChoiceFilterComboBox.SelectedIndexChanged += new System.EventHandler(this.ChoiseFilterSt_SelectedIndexChanged);
                    return true;

                }
                catch
                { return false; }

            }
            return true;
        }

        private bool ReadPyro_Coef()
        {
            string curData;
            string[] resultString = new string[2];

            if (!SendCommand("KK", "", out curData))
                return false;

            int index = curData.IndexOf('*');
            curData = curData.Substring(index + 1).Trim();
            curData = RemoveDoubleSpaces(curData);
            resultString = curData.Split(' ');
            try
            {
                this.currentSensor.K_PYRO = Convert.ToDouble(resultString[0]);
                this.currentSensor.C_PYRO = Convert.ToDouble(resultString[1]);
            }
            catch
            {
                return false;
            }

            return true;
        }
        /// <summary>
        /// Sends "FQ" and reads the reply at fixed character positions. For example, "* 2 ABC DEF"
        /// gives filter "2" at index 2, name "ABC" from index 4 and name "DEF" from index 8, so
        /// item 1 is selected.
        /// </summary>
        private bool ReadFilter()
        {
            string curData;
            string[] resultString = new string[5];
            ChoiceFilterComboBox.SelectedIndexChanged -= new System.EventHandler(this.ChoiseFilterSt_SelectedIndexChanged);
            FilterGroupBox.Visible = false;
            currentSensor.FilterEN = false;

            SendCommand("FQ", "", out curData);

            if (curData.StartsWith("* "))
            {
                int curFilter = 1;
                string Filter1;
                string Filter2;

                // Only '1' or '2' at index 2 is accepted. Any other character fails the read, with
                // the filter box already hidden.
                if (curData.Length > 2 && curData.Substring(2, 1) == "1")
                {
                    curFilter = 1;
                }
                else if (curData.Length > 2 && curData.Substring(2, 1) == "2")
                {
                    curFilter = 2;
                }
                else
                {   //if communication protocol changed
                    return false;
                }
                try
                {
                    Filter1 = curData.Substring(4, 3);
                }
                catch
                {
                    return false;
                }

                // A reply too short for a second name returns success with the filter box hidden
                // and the combo unchanged.
                try
                {
                    Filter2 = curData.Substring(8, 3);
                }
                catch
                {      //if only filter 1 is  enable
                    return true;
                }

                ChoiceFilterComboBox.Items.Clear();
                ChoiceFilterComboBox.Items.Add(Filter1);
                ChoiceFilterComboBox.Items.Add(Filter2);

                ChoiceFilterComboBox.SelectedIndex = curFilter - 1;
                FilterGroupBox.Visible = true;
                currentSensor.FilterEN = true;

                // Update event-handler:
                ChoiceFilterComboBox.SelectedIndexChanged += new System.EventHandler(this.ChoiseFilterSt_SelectedIndexChanged);
            }
            else
            {
                //if communication protocol changed
                return true;
            }
            return true;
        }

        /// <summary>
        /// Reads ranges, then wavelengths, then either the pulse width, diffuser and pyro
        /// coefficients (pyro heads) or the filter state (all other heads). It stops with a popup
        /// at the first failed read; the result of the coefficient read is ignored.
        /// </summary>
        private bool GetSensorProperties()
        {
            if (!(ReadRanges()))
            {
                GlobalFunctions.MessagePopUp("Read Ranges Error!", ref SensorBufferFile, this.Text);
                // On a failed range read, the combo shows "NONE" so that it no longer displays a
                // stale range.
                RangeChoice.Text = "NONE";
                return false;
            }
            if (!(ReadWavelengths()))
            {
                WavelengthsChoiceComboBox.Text = "NONE";

                GlobalFunctions.MessagePopUp("Read Wavelength Error!", ref SensorBufferFile, this.Text);
                return false;
            }

            if (currentSensor.Type == SensorType.PY)
            {
                if (!(ReadPulseWidth()))
                {
                    GlobalFunctions.MessagePopUp("Read Pulse Widths Error!", ref SensorBufferFile, this.Text);
                    return false;
                }
                if (!(ReadDiffuser()))
                {
                    GlobalFunctions.MessagePopUp("Read Diffuser Error!", ref SensorBufferFile, this.Text);
                    return false;
                }

                ReadPyro_Coef();
            }
            else
            {
                if (!(ReadFilter()))
                {
                    GlobalFunctions.MessagePopUp("Read Filter Status Error!", ref SensorBufferFile, this.Text);
                    return false;
                }
            }

            if (currentSensor.Type == SensorType.WM)
            {
                // WM sensors also read their flow warning limits into WFAlimits, whatever the
                // outcome, and GetSensorProperties then returns true.
                WarningsFlowLimitsReading(out WFAlimits);
            }
            return true;

        }
        #endregion ReadAll


        #endregion Sensor reading processes
    }
}
