/*
 * Holds the compile-time settings and instance state of the sensor form: protocol constants for
 * command text, packet markers, binary start codes and index limits, and timing and timeout
 * values. It also holds the Windows Forms controls, connection handles for serial, Telnet and UDP
 * links, and the writers used to log received data. Other parts of the same partial class read
 * these members. The Dispose override releases designer components before letting the base form
 * finish its own cleanup.
 */
using System;
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.IO;


namespace SelsaRa
{
    public partial class SensorWindow : Form
    {
        /// <summary>
        /// Because it is private, only code inside SensorWindow can use this prefix, and any
        /// command text built from it begins with these six characters.
        /// </summary>
        private const string RequestCommandStartString = "OPHCMD";              //Command sent will strat with "OPHCMD"
        /// <summary>
        /// A public const is copied into any calling assembly when that assembly is compiled, so a
        /// new value here reaches other assemblies only after they are recompiled.
        /// </summary>
        public const int MAXIMUM_LENGTH_FOR_STATISTIC_ARRAY = 40000;

        // Intervals between requests to the sensor
        private const double StatisticUdateTimeMs = 1000.0;                     //Mini second for statistics refresh (1000ms=1s)
        /// <summary>
        /// With these values the measurement interval is half the statistics interval, so two
        /// measurement refreshes fit into each one-second statistics refresh.
        /// </summary>
        private const double MeasuringUdateTimeMs = 500.0;                      //Mini second for measuring value refresh (500ms=0.5s)
        private const int WaitForNewPulse = 2;

        /// <summary>
        /// 0x00FFFFFF is the largest value that fits in 24 bits, or three bytes.
        /// </summary>
        private const uint MAX_TIME_STAMP = 0x00FFFFFF;                         // 0..16,777,215
        /// <summary>
        /// This is the full range of a 32-bit uint, so an index held in a uint can never go above
        /// this limit.
        /// </summary>
        private const uint MAX_INDEX_ASCII = 0xFFFFFFFF;                        // 0..4,294,967,295..
        /// <summary>
        /// 65,535 is the largest value that fits in 16 bits, or two bytes, far below the ASCII
        /// index limit.
        /// </summary>
        private const uint MAX_INDEX_BINARY = 0x0000FFFF;                       // 0..65,535
        /// <summary>
        /// Declared as ushort, so the size can be used directly in 16-bit arithmetic without a
        /// cast.
        /// </summary>
        private const ushort ONE_MEASURE_PACKAGE_SIZE = 8;
        private const int MAX_COUNT_OF_SENDING_PACKET = 200;                    // This will affect the Upgrade speed
        /// <summary>
        /// This is a decimal literal, so the limit is 10^8 bytes, which is about 95.4 MiB.
        /// </summary>
        private const int MAX_DATA_SIZE = 100000000;                            // 100 MB
        /// <summary>
        /// These four constants together make up a four-byte start marker, ordered by their
        /// suffixes 0 to 3.
        /// </summary>
        private const byte PacketStartIndeficator_0 = 0x55;
        private const byte PacketStartIndeficator_1 = 0xAA;
        private const byte PacketStartIndeficator_2 = 0x55;
        private const byte PacketStartIndeficator_3 = 0xAA;

        // Start code for binary data
        private const int START_MEAS_CODE = 0x00;                               // Header start code for Single value Measurement data
        private const int START_OVER_CODE = 0x01;                               // Header start code for Over threshold Measurement data
        private const int START_FREQ_CODE = 0x0A;                               // Frequency start code
        private const int START_RAW_ADC_CODE = 0x0C;                            // Raw ADC start code
        private const int START_HEADER_CODE = 0xFE;

        /// <summary>
        /// At 16 bytes, this header is twice the size of ONE_MEASURE_PACKAGE_SIZE.
        /// </summary>
        private const int INDICATOR_SIZE_BINARY = 16;                           // Heder bytes information size in the binary package. This is common first part for all data packages. In the IP test there part will be skipped
        /// <summary>
        /// 10,000 ms is ten seconds, ten times the statistics refresh interval.
        /// </summary>
        private const int TimeoutWithoutData_ms = 10000;

        //------------------- Private fields -----------------------
        private System.Windows.Forms.TextBox CommandStringTextBox;
        /// <summary>
        /// The controls are private except for a few public ones (the debug group box, the zeroing
        /// menu item and three check boxes), which code outside the form can reach directly.
        /// </summary>
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label CommandReply;
        private System.Windows.Forms.GroupBox CommandTermGroupBox;
        private System.Windows.Forms.Button SendCommButton;
        private System.Windows.Forms.Label MeasurementValueLabel;
        private System.Windows.Forms.GroupBox MeasurmentGroupBox;
        private System.Windows.Forms.ComboBox StatisticTimeChoiceComboBox;
        public System.Windows.Forms.GroupBox DebugTestGroupBox;
        private System.Windows.Forms.RadioButton AMPS;
        private System.Windows.Forms.RadioButton RAW;
        private System.Windows.Forms.RadioButton POWER;
        private System.Windows.Forms.Button TestNoiseButton;
        private System.Windows.Forms.GroupBox StatisticGroupBox;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.Label AveragePrintLabel;
        private System.Windows.Forms.Label label9;
        private System.Windows.Forms.Label MinimumPrintLabel;
        private System.Windows.Forms.Label label11;
        private System.Windows.Forms.Label MaximumPrintLabel;
        private System.Windows.Forms.Label STDevPrintLabel;
        private System.Windows.Forms.Label label14;
        private System.Windows.Forms.ComboBox RangeChoice;
        private System.Windows.Forms.GroupBox RangeBox;
        private System.Windows.Forms.GroupBox groupBox5;
        private System.Windows.Forms.GroupBox WavelengthBox;
        private System.Windows.Forms.ComboBox WavelengthsChoiceComboBox;
        private System.Windows.Forms.GroupBox FilterGroupBox;
        private System.Windows.Forms.ComboBox ChoiceFilterComboBox;
        private System.Windows.Forms.Button SaveStartUpButton;
        private System.Windows.Forms.Label TimeoutTextLabel;
        private System.Windows.Forms.Button PingButton;
        private System.Windows.Forms.Button StartStopButton;
        private System.Windows.Forms.GroupBox SetupGroupBox;
        private System.Windows.Forms.MenuStrip Main_Menu;
        private System.Windows.Forms.ToolStripMenuItem helpToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem Setup_ToolStripMenuItem;
        public System.Windows.Forms.ToolStripMenuItem Zeroing_ToolStripMenuItem;
        private System.Windows.Forms.Button SetMeasurementValueButton;
        private System.Windows.Forms.Label AdditionalData1;
        private System.Windows.Forms.GroupBox ThresholdEnergyGroupBox;
        private System.Windows.Forms.ComboBox ThresholdComboBox;
        private System.Windows.Forms.Label CommandTexLabel;
        private System.Windows.Forms.Button ResetButton;
        private System.Windows.Forms.Button TestCommandButton;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.ToolStripMenuItem MyAboutMenu;
        private System.Windows.Forms.ToolStripMenuItem OpenUserManual;
        private System.Windows.Forms.ToolStripMenuItem deviceToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem firmwareUpgradeToolStripMenuItem;
        private System.Windows.Forms.Button EchoButton;
        private System.Windows.Forms.Label AdditionalData3;
        private System.Windows.Forms.Button SimulFreqButton;
        private System.Windows.Forms.TextBox SimulFreqTextBox;
        private System.Windows.Forms.GroupBox PulseWidthGroupBox;
        private System.Windows.Forms.ComboBox PulseWidthComboBox;
        private System.Windows.Forms.Button TestSpeedButton;
        private System.Windows.Forms.Button StartCS_mode3_Button;
        private System.Windows.Forms.Button StartCS_mode2_Button;
        public System.Windows.Forms.CheckBox TurboUpgradeCheckBox;
        private System.Windows.Forms.Label CountMissPulseLabel;
        private System.Windows.Forms.Button StartCS_mode4_Button;
        private System.Windows.Forms.Label CS_mode_label;
        private System.Windows.Forms.Button StartCS_mode6_Button;
        public System.Windows.Forms.CheckBox AllPointsCheckBox;
        private System.Windows.Forms.Label ReceiveLabel;
        private System.Windows.Forms.Button BLACK_HOLE_button;
        public System.Windows.Forms.CheckBox UDP_CommandEnCheckBox;
        private System.Windows.Forms.GroupBox UDP_SensorOptionsGroupBox;
        private System.Windows.Forms.Button CloseSocketButton;
        private System.Windows.Forms.Button TestSocketButton;
        private System.Windows.Forms.Label AdditionalData2;
        private System.Windows.Forms.Button OpenChartButton;
        private System.Windows.Forms.ToolStripMenuItem calculatorToolStripMenuItem;
        
        //------------------ Public fields -----------------
        public Chart GraphsChart;

        // Current sensor's state
        private EnergyReadState EnergySt;

        //Device conneciton
        public string DeviceInterfaceAddress;                               // Sensor IP address if the sensor connceted with ethernet cable or in places where the sensor do not accept telnet services
        public int    DevicePortNumberIP_Telnet;      
        public ConnectionType TypeOfConnection;
        private ComPortClassFunctions ComPortConn;  // USB-COM port conneciton
        private TelnetConnection TelnetConn;        //Set IP and not create UDP

        /// <summary>
        /// The socket and the endpoint are kept as a pair, and both are public so code outside the
        /// form can use the same UDP link.
        /// </summary>
        public Socket UDP_Socket;                         // UDP Socket
        public EndPoint UDP_EndPoint;                     // UDP endpoint

                // Test file handling for data received from IP sensor
        public StreamWriter SensorBufferFile;
        /// <summary>
        /// StreamWriter buffers its text, so lines reach the file only when the writer is flushed,
        /// closed or disposed.
        /// </summary>
        public StreamWriter SensorDataFileCSV;
        public StreamWriter DebugDataFileCSV;
        /// <summary>
        /// A DateTime field that is never assigned holds default(DateTime), which is
        /// DateTime.MinValue.
        /// </summary>
        private DateTime StartTime;

        public StreamWriter TestFile;           // Used only for debugging purposes
        private string UDP_ReplyText;
        private Form InformationPopMessage;
        /// <summary>
        /// Starts at DateTime.MinValue, the smallest DateTime, so until it is assigned it compares
        /// as earlier than any real timestamp.
        /// </summary>
        private DateTime oldTimeStamp = DateTime.MinValue;          // An earlier timestamp. It's a first timestemp
        private FirmwarUpgradeClass FUC;         //firmware upgrade menu 
        
        //Speed test will be called without sensor connection through COM port or IP
        private Form SpeedTestWindow;
        private Label OnLneTestSpeedMessage;

        /// <summary>
        /// Left unassigned, so it starts at DateTime.MinValue, the same starting value that
        /// oldTimeStamp is given explicitly.
        /// </summary>
        private DateTime tmpStamp;
        /// <summary>
        /// The explicit 0 matches the default value of an int field.
        /// </summary>
        private int id =0;
        #region Windows Form Designer generated code
        /// <summary>
        /// Follows the standard dispose pattern, where disposing is true for an explicit Dispose
        /// call and false when the finalizer runs.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Managed components are released only on an explicit dispose, and the null check
            // skips this step when no component container was created.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            // Always runs, whatever the value of disposing, so the base Form releases its window
            // handle and child controls.
            base.Dispose(disposing);
        }

        #endregion
    }
}
