// Stand-in for a laser power/energy meter (device classes EA-1, UAE, JUNO, WFA, WFM with a TH, PD,
// PY or WM head): no device can be had here. It speaks the meter's Telnet protocol on TCP (and its
// UDP command port 11000 with --udp); every reply comes from the device state that the commands
// change and that a simulated laser drives. Run: mono DeviceSimulator.exe [options] (see README).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace DeviceSimulator
{
    public class MeterSimulator
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
        private const int FlashSize = 0x20000;
        private const double WaterHeatCapacity = 4186.0;    // J/(kg*K)
        private const double OutletSensorBias = 0.35;       // degC the outlet sensor reads high before the offset is set
        private const double ZeroingSeconds = 2.0;
        private const double IntegrationSeconds = 0.5;      // a thermal head integrating one pulse

        // What the device is (options)
        public string DeviceCode;                           // EA, UE, JN, FM, WM
        public string Head;                                 // TH, SI (PD), PY, XX (no head)
        public double Version = 1.05;
        public bool BootMode = false;
        public long DeviceSerial = 123456;
        public long HeadSerial = 654321;
        public string DeviceName = "NOT DEFINED";

        // The simulated laser
        public bool LaserOn = true;
        public double LaserPower;                           // W
        public double PulseEnergy;                          // J
        public double PulseRate = 10;                       // Hz

        // Device state that the commands change
        public bool Echo = true;                            // kept over a restart, as the program leaves it
        public int MeasureMode = 2;                         // 2 power, 3 energy
        public int RangeIndex;                              // -1 = AUTO
        public int RawRange = 0;
        public int WavelengthSlot = 1;
        public List<string> Wavelengths;
        public int FilterPosition = 1;
        public int PulseWidthIndex = 1;
        public int ThermalThreshold = 1;
        public int UserThreshold = 1000;                    // hundredths of a percent
        public bool LowFreqPower = false;
        public int LowFreqIndex = 1;
        public int TemperatureOffset = 0;                   // hundredths of a degree
        public double[] Limits = { 0, 0, 0, 0, 0 };         // power max, flow min, flow max, delta-T max, inlet T max
        public string NetAddress = "127.0.0.1", NetMask = "255.0.0.0", NetGateway = "127.0.0.1", Mac = "00:1A:2B:3C:4D:5E";
        public bool Dhcp = false;
        public int CS_Mode = 1;
        public byte[] Flash = new byte[FlashSize];
        public int FlashStart;
        public string ZeroingState = "";                    // "", IN PROGRESS, COMPLETED, FAILED
        public List<string> Commands = new List<string>();  // every command received, for whoever checks what reached the device

        // Link conditions a test may ask for
        public bool DropNextPulse = false;                  // the pulse's record is numbered but never sent
        public bool SplitNextBlock = false;                 // the next binary block goes out in two parts

        private double[] Ranges;
        private int[] StartupSettings;                      // HC S keeps them; a reset comes back with them
        private bool HasAuto;
        private int WavelengthMin, WavelengthMax;
        private string[] PulseWidths = { "30uS", "1mS", "5mS" };
        private string[] LowFreqFrequencies = { "1Hz", "5Hz", "10Hz", "50Hz", "100Hz" };
        private bool EnergyReady = false;
        private string LastEnergy = "0.000E+0";
        private string ThermalState = "ARMED";              // ARMED, INTEGRATING, READY
        private double IntegrationEnd, PendingEnergy, ZeroingStart, NextPulse, NextFreqRecord;
        private int WritePointer;
        private uint RecordIndex = 0;
        private uint AsciiIndex = 0;
        private List<byte> PendingRecords = new List<byte>();
        private int PendingCount = 0;
        private uint PendingFirstIndex = 0;
        private readonly Random Rnd = new Random();
        private readonly DateTime Started = DateTime.Now;
        private TcpListener Listener;
        private TcpClient Client;
        private UdpClient Udp;
        private readonly object SendLock = new object();
        private volatile bool Running;

        public int Port { get; private set; }

        public MeterSimulator(string deviceCode, string head)
        {
            DeviceCode = deviceCode;
            Head = head;
            bool waterFlow = (deviceCode == "FM" || deviceCode == "WM") && head == "TH";
            switch (head)
            {
                case "SI":
                    Ranges = new[] { 3e-3, 3e-4, 3e-5, 3e-6, 3e-7 };
                    LaserPower = 1e-3;
                    Wavelengths = new List<string> { "633", "905", "1064", "NONE", "NONE", "NONE" };
                    WavelengthMin = 200; WavelengthMax = 1100;
                    break;
                case "PY":
                    Ranges = new[] { 10e-3, 2e-3, 200e-6 };
                    Wavelengths = new List<string> { "193", "248", "355", "532", "1064" };
                    break;
                default:
                    Ranges = waterFlow ? new[] { 5000.0, 500.0, 50.0 } : new[] { 30.0, 3.0, 0.3 };
                    LaserPower = waterFlow ? 100 : 1;
                    Wavelengths = waterFlow || head == "XX" ? null : new List<string> { "10600", "1064", "532", "NONE", "NONE", "NONE" };
                    WavelengthMin = 190; WavelengthMax = 20000;
                    break;
            }
            HasAuto = head != "PY";
            RangeIndex = HasAuto ? -1 : 0;
            MeasureMode = head == "PY" ? 3 : 2;
            PulseEnergy = head == "PY" ? 1e-3 : head == "SI" ? 1e-4 : 1.0;
            FlashStart = deviceCode == "UE" ? 0x6000 : deviceCode == "WM" ? 0x5000 : 0xA000;
            WritePointer = FlashStart;
            StartupSettings = Settings;
        }

        // The settings HC S saves: range, wavelength slot, filter/diffuser, pulse width, thresholds, measure mode
        private int[] Settings
        {
            get { return new[] { RangeIndex, WavelengthSlot, FilterPosition, PulseWidthIndex, ThermalThreshold, UserThreshold, MeasureMode }; }
            set
            {
                RangeIndex = value[0]; WavelengthSlot = value[1]; FilterPosition = value[2]; PulseWidthIndex = value[3];
                ThermalThreshold = value[4]; UserThreshold = value[5]; MeasureMode = value[6];
            }
        }

        private bool WaterFlowHead { get { return (DeviceCode == "FM" || DeviceCode == "WM") && Head == "TH"; } }

        public void Start(IPAddress address, int port, bool udp)
        {
            int versionWord = (int)Math.Round(Version * 100);
            Flash[FlashStart] = (byte)versionWord;
            Flash[FlashStart + 1] = (byte)(versionWord >> 8);
            Listener = new TcpListener(address, port);
            Listener.Start();
            Port = ((IPEndPoint)Listener.LocalEndpoint).Port;
            Running = true;
            new Thread(AcceptLoop) { IsBackground = true }.Start();
            new Thread(TickLoop) { IsBackground = true }.Start();
            if (udp)
            {
                Udp = new UdpClient(new IPEndPoint(address, 11000));
                new Thread(UdpLoop) { IsBackground = true }.Start();
            }
        }

        public void Stop()
        {
            Running = false;
            Listener.Stop();
            if (Udp != null) Udp.Close();
            lock (this) { if (Client != null) Client.Close(); }
        }

        private double Now { get { return DateTime.Now.Subtract(Started).TotalSeconds; } }
        private uint TimeStamp { get { return (uint)(Now * 1e6) & 0xFFFFFF; } }
        private double Noise(double relative) { lock (Rnd) return 1 + relative * (Rnd.NextDouble() * 2 - 1); }
        private static string Exp(double v) { return v.ToString("0.000E+0", Inv); }

        private void AcceptLoop()
        {
            while (Running)
            {
                TcpClient c;
                try { c = Listener.AcceptTcpClient(); }
                catch { return; }
                lock (this)
                {
                    if (Client != null) Client.Close();
                    Client = c;
                    CS_Mode = 1;
                }
                new Thread(() => ClientLoop(c)) { IsBackground = true }.Start();
            }
        }

        private void ClientLoop(TcpClient c)
        {
            StringBuilder line = new StringBuilder();
            try
            {
                NetworkStream s = c.GetStream();
                while (true)
                {
                    int b = s.ReadByte();
                    if (b < 0) break;
                    if (b == 0xFF)                                  // Telnet option bytes are no command text
                    {
                        int verb = s.ReadByte();
                        if (verb >= 0xFB && verb <= 0xFE) s.ReadByte();
                        continue;
                    }
                    if (b != '\n')
                    {
                        line.Append((char)b);
                        continue;
                    }
                    string received = line.ToString();
                    line.Clear();
                    bool close, echo;
                    string reply;
                    lock (this)
                    {
                        echo = Echo;
                        reply = Execute(received, out close);
                    }
                    if (reply == null) continue;
                    Send(c, (echo ? received + "\n" : "") + reply + "\r\n");
                    if (close)
                    {
                        c.Close();
                        break;
                    }
                }
            }
            catch { }
        }

        private void Send(TcpClient c, string text)
        {
            byte[] bytes = Latin1.GetBytes(text);
            Send(c, bytes, 0, bytes.Length);
        }

        private void Send(TcpClient c, byte[] bytes, int offset, int count)
        {
            try
            {
                lock (SendLock) c.GetStream().Write(bytes, offset, count);
            }
            catch { }
        }

        private void UdpLoop()
        {
            while (Running)
            {
                try
                {
                    IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    string received = Latin1.GetString(Udp.Receive(ref from)).TrimEnd('\n');
                    bool close;
                    string reply;
                    lock (this) reply = Execute(received, out close);
                    if (reply == null) continue;
                    byte[] bytes = Latin1.GetBytes(reply + "\r\n");
                    Udp.Send(bytes, bytes.Length, from);
                }
                catch { }
            }
        }

        // A command line "$XX args\r"; the reply without its line end, or null for no command
        public string Execute(string received, out bool close)
        {
            close = false;
            int dollar = received.IndexOf('$');
            if (dollar < 0) return null;
            string cmd = received.Substring(dollar + 1).Trim();
            Commands.Add(cmd);
            string[] words = cmd.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string code = words.Length > 0 ? words[0].ToUpper() : "";
            string[] a = words.Skip(1).ToArray();
            try
            {
                if (code.StartsWith("WF") && code.Length > 2) return WriteFlash(code);
                string reply = BootMode ? BootCommand(code, a, ref close) : ApplicationCommand(code, a, ref close);
                if (reply != null) return reply;
                return CommonCommand(code, a, ref close) ?? "?UC";
            }
            catch
            {
                return "?BAD PARAMETER";
            }
        }

        private string CommonCommand(string code, string[] a, ref bool close)
        {
            switch (code)
            {
                case "HP": return "*";
                case "VE": return "*" + (BootMode ? BootCode() : DeviceCode) + " " + Version.ToString("0.00", Inv);
                case "II": return "* " + ClassName() + " " + DeviceSerial + " " + ClassName();
                case "DN": return "*" + DeviceName;
                case "EE":
                    Echo = a[0] == "1";
                    return "*";
                case "QU":
                    close = true;
                    return "*OK";
                case "RS":
                    if (a[0] != "8") return "?BAD PARAMETER";
                    close = true;
                    StartApplication();
                    Settings = StartupSettings;
                    CS_Mode = 1;
                    ZeroingState = "";
                    return "*";
                case "NS": return NetworkSetup(a);
            }
            return null;
        }

        private string BootCode()
        {
            switch (DeviceCode)
            {
                case "EA": return "ED";
                case "UE": return "DE";
                case "JN": return "DJ";
                case "FM": return "FD";
                default: return "WD";
            }
        }

        private string ClassName()
        {
            switch (DeviceCode)
            {
                case "EA": return "EA1";
                case "UE": return "UAE";
                case "JN": return "JUNO";
                case "FM": return "WFA";
                default: return "WFM";
            }
        }

        // The application's version is the first word of its flash area, in hundredths
        private void StartApplication()
        {
            int versionWord = Flash[FlashStart] | (Flash[FlashStart + 1] << 8);
            if (versionWord == 0xFFFF) return;
            BootMode = false;
            if (versionWord > 0) Version = versionWord / 100.0;
        }

        private string BootCommand(string code, string[] a, ref bool close)
        {
            switch (code)
            {
                case "AA": return "*" + FlashStart.ToString("X4");
                case "ES":
                    if (DeviceCode == "WM" && (a.Length == 0 || a[0] != "777")) return "?BAD PARAMETER";
                    for (int i = FlashStart; i < FlashSize; i++) Flash[i] = 0xFF;
                    return "*";
                case "RF": return ReadFlash(Convert.ToInt32(a[0], 16), Convert.ToInt32(a[1]));
                case "FA":
                    WritePointer = Convert.ToInt32(a[0], 16);
                    return "*";
                case "JA":
                    if (DeviceCode != "EA") return "?UC";
                    StartApplication();
                    return "*";
            }
            return null;
        }

        private string ReadFlash(int address, int count)
        {
            int wordSize = DeviceCode == "EA" ? 4 : 2;
            StringBuilder sb = new StringBuilder(DeviceCode == "WM" ? "*" + address.ToString("x4") : "*");
            for (int w = 0; w < count; w++)
            {
                uint word = 0;
                for (int b = wordSize - 1; b >= 0; b--) word = (word << 8) | Flash[address + w * wordSize + b];
                sb.Append(" " + (DeviceCode == "WM" ? word.ToString("x4") : word.ToString(wordSize == 4 ? "X8" : "X4")));
            }
            return sb.ToString();
        }

        // WF + eight words of four hex digits + their 16-bit sum
        private string WriteFlash(string code)
        {
            if (!BootMode || code.Length != 2 + 8 * 4 + 4) return "?BAD PARAMETER";
            long sum = 0;
            for (int w = 0; w < 8; w++)
            {
                int word = Convert.ToInt32(code.Substring(2 + w * 4, 4), 16);
                sum += word;
            }
            if ((sum & 0xFFFF) != Convert.ToInt32(code.Substring(34, 4), 16)) return "?CHECKSUM";
            for (int w = 0; w < 8; w++)
            {
                int word = Convert.ToInt32(code.Substring(2 + w * 4, 4), 16);
                Flash[WritePointer++] = (byte)word;
                Flash[WritePointer++] = (byte)(word >> 8);
            }
            return "*";
        }

        private string ApplicationCommand(string code, string[] a, ref bool close)
        {
            bool set = a.Length > 0;
            switch (code)
            {
                case "DL":
                    if (!set || a[0] != "777") return "?BAD PARAMETER";
                    BootMode = true;
                    return "*";
                case "HI":
                    if (Head == "XX") return "* XX 0 NONE 00000000 0";
                    int flags = (Head == "TH" && !WaterFlowHead) || Head == "PY" ? 2 : 0;
                    string name = WaterFlowHead ? "WM-5K" : Head == "SI" ? "PD300" : Head == "PY" ? "PE25" : "30A-P";
                    return "* " + Head + " " + HeadSerial + " " + name + " " + flags.ToString("X8") + " 0";
                case "MM":
                    if (set) MeasureMode = Convert.ToInt32(a[0]);
                    return set ? "*" : "*" + MeasureMode;
                case "FP":
                    MeasureMode = 2;
                    return "*";
                case "FE":
                    if (Head != "TH" && Head != "PY" || WaterFlowHead) return "?BAD PARAMETER";
                    MeasureMode = 3;
                    ThermalState = "ARMED";
                    return "*";
                case "AR": return "* " + RangeIndex + (HasAuto ? " AUTO " : " ") + string.Join(" ", Ranges.Select(RangeName));
                case "WN":
                    int range = Convert.ToInt32(a[0]);
                    if (range < (HasAuto ? -1 : 0) || range >= Ranges.Length) return "?BAD PARAMETER";
                    RangeIndex = range;
                    return "*";
                case "RR": return "*" + RawRange;
                case "WR":
                    int raw = Convert.ToInt32(a[0]);
                    if (raw < 0 || raw > 15) return "?BAD PARAMETER";
                    RawRange = raw;
                    return "*";
                case "HC":
                    StartupSettings = Settings;
                    return "*";
                case "HS": return "*";
                case "SP":
                case "SA":
                case "SR":
                    double power = LowFreqPower ? PulseEnergy * PulseRate : LaserPower;
                    string reading = Reading(LaserOn ? power * Noise(0.005) : 1e-9 * Noise(1));
                    if (reading == "OVER" || code == "SP") return "*" + reading;
                    double value = double.Parse(reading, Inv);
                    return "*" + Exp(code == "SA" ? value * 0.5 : value / FullScale(value) * 65535);
                case "SE":
                    EnergyReady = false;
                    ThermalState = "ARMED";
                    return "*" + LastEnergy;
                case "EF": return "*" + (EnergyReady ? "1" : "0");
                case "ER": return "*" + (ThermalState == "ARMED" ? "1" : "0");
                case "SF": return "*" + Exp(LaserOn ? PulseRate : 0);
                case "XZ$TT":
                    PulseRate = double.Parse(a[0], Inv);
                    return "*";
                case "ET":
                    if (Head == "PY") return "?UC";
                    if (set) ThermalThreshold = Convert.ToInt32(a[0]) >= 1 && Convert.ToInt32(a[0]) <= 3 ? Convert.ToInt32(a[0]) : ThermalThreshold;
                    return set ? "*" : "*" + ThermalThreshold;
                case "UT":
                    if (Head != "PY") return "?UC";
                    if (!set) return "* " + UserThreshold + " 2500 100";
                    int threshold = Convert.ToInt32(a[0]);
                    if (threshold < 100 || threshold > 2500) return "?BAD PARAMETER";
                    UserThreshold = threshold;
                    return "*";
                case "AW": return Wavelength("", a);
                case "WI":
                case "WD":
                case "WL":
                case "WE":
                    return Wavelength(code, a);
                case "FQ":
                    if (Head != "TH" && Head != "SI" || WaterFlowHead) return "?UC";
                    if (set) FilterPosition = Choice(a[0], 2);
                    return "* " + FilterPosition + " OUT INS";
                case "DQ":
                    if (Head != "PY") return "?UC";
                    if (set) FilterPosition = Choice(a[0], 2);
                    return "* " + FilterPosition + " OUT IN";
                case "PL":
                    if (Head != "PY") return "?UC";
                    if (set) PulseWidthIndex = Choice(a[0], PulseWidths.Length);
                    return set ? "*" : "* " + PulseWidthIndex + " " + string.Join(" ", PulseWidths);
                case "KK": return Head == "PY" ? "* 1.000E+0 0.000E+0" : "?UC";
                case "ZE":
                    ZeroingState = LaserOn ? "FAILED" : "IN PROGRESS";
                    ZeroingStart = Now;
                    return "*";
                case "ZQ":
                    if (ZeroingState == "") return "?NOT ZEROING";
                    if (ZeroingState == "IN PROGRESS" && LaserOn) ZeroingState = "FAILED";
                    if (ZeroingState == "IN PROGRESS" && Now - ZeroingStart >= ZeroingSeconds) ZeroingState = "COMPLETED";
                    return "*ZEROING " + ZeroingState;
                case "ZS":
                    if (ZeroingState != "COMPLETED") return "?NOT ZEROED";
                    ZeroingState = "";
                    return "*SAVED";
                case "ZA":
                    ZeroingState = "";
                    return "*";
                case "CS":
                    int mode = Convert.ToInt32(a[0]);
                    if (Head != "PY" || !new[] { 1, 2, 3, 4, 6 }.Contains(mode)) return "?BAD PARAMETER";
                    CS_Mode = mode;
                    PendingRecords.Clear();
                    PendingCount = 0;
                    NextFreqRecord = Now + 1;
                    return "*";
                case "LF":
                    if (Head != "SI") return "?UC";
                    if (set) LowFreqPower = a[0] == "1";
                    return set ? "*" : "*" + (LowFreqPower ? "1" : "0");
                case "LQ":
                    if (Head != "SI") return "?UC";
                    if (set) LowFreqIndex = Choice(a[0], LowFreqFrequencies.Length);
                    return set ? "*" : "* " + LowFreqIndex + " " + string.Join(" ", LowFreqFrequencies);
                case "LM":
                    if (!WaterFlowHead) return "?UC";
                    return "* " + string.Join(" ", Limits.Select(l => l.ToString("0.###", Inv)));
                case "TO":
                    if (!WaterFlowHead) return "?UC";
                    if (set) TemperatureOffset = Convert.ToInt32(a[0]);
                    return set ? "*" : "*" + TemperatureOffset;
                case "SC":
                    return WaterFlowHead ? WaterFlowReading() : "?UC";
            }
            return null;
        }

        private static int Choice(string arg, int count)
        {
            int n = Convert.ToInt32(arg);
            if (n < 1 || n > count) throw new ArgumentException();
            return n;
        }

        private static string RangeName(double fullScale)
        {
            string suffix = fullScale >= 1 ? "" : fullScale >= 1e-3 ? "m" : fullScale >= 1e-6 ? "u" : "n";
            double m = fullScale / (suffix == "" ? 1 : suffix == "m" ? 1e-3 : suffix == "u" ? 1e-6 : 1e-9);
            return m.ToString(m >= 100 ? "0" : m >= 10 ? "0.0" : "0.00", Inv) + suffix + "W";
        }

        // Full scale of the selected range; AUTO picks the smallest that fits
        private double FullScale(double value)
        {
            if (RangeIndex >= 0) return Ranges[RangeIndex];
            double[] fitting = Ranges.Where(r => r >= Math.Abs(value)).ToArray();
            return fitting.Length > 0 ? fitting.Min() : Ranges.Max();
        }

        private string Reading(double value)
        {
            return value > FullScale(value) ? "OVER" : Exp(value);
        }

        // AW; WI <slot>, WD <slot> <nm>, WL <nm>, WE <slot> (slots count from 1)
        private string Wavelength(string code, string[] a)
        {
            if (Wavelengths == null) return code == "" ? "* N/A" : "?UC";
            bool continuous = Head != "PY";
            if (code == "")
            {
                return continuous ? "* CONTINUOUS " + WavelengthMin + " " + WavelengthMax + " " + WavelengthSlot + " " + string.Join(" ", Wavelengths)
                                  : "* DISCRETE " + WavelengthSlot + " " + string.Join(" ", Wavelengths);
            }
            int slot = code == "WL" ? WavelengthSlot : Convert.ToInt32(a[0]);
            if (slot < 1 || slot > Wavelengths.Count) return "?BAD PARAMETER";
            if (code == "WI")
            {
                if (Wavelengths[slot - 1] == "NONE") return "?BAD PARAMETER";
                WavelengthSlot = slot;
                return "*";
            }
            if (!continuous) return "?UC";
            if (code == "WE")
            {
                if (slot == WavelengthSlot) return "?BAD PARAMETER";
                Wavelengths[slot - 1] = "NONE";
                return "*";
            }
            int nm = Convert.ToInt32(a[code == "WL" ? 0 : 1]);
            if (nm < WavelengthMin || nm > WavelengthMax) return "?BAD PARAMETER";
            Wavelengths[slot - 1] = nm.ToString();
            return "*";
        }

        // SC 5: inlet T, outlet T, flow, power, trigger level, start frequency, temperature,
        // ADC out of range, ADC value, start raw, [RAM temperature after 1.03], valid flag
        private string WaterFlowReading()
        {
            double flow = 4.0 * Noise(0.002);
            double tIn = 20.0 * Noise(0.0005);
            double tOut = tIn + (LaserOn ? LaserPower / (WaterHeatCapacity * flow / 60) : 0) + OutletSensorBias - TemperatureOffset / 100.0;
            double power = WaterHeatCapacity * flow / 60 * (tOut - tIn);
            return "*" + string.Join(" ", new[]
            {
                tIn.ToString("0.00", Inv), tOut.ToString("0.00", Inv), flow.ToString("0.000", Inv), Reading(power),
                "0.50", "1.000", "25.0", "0", (power / FullScale(power) * 32767).ToString("0", Inv), "0"
            }.Concat(Version > 1.03 ? new[] { "30.0" } : new string[0]).Concat(new[] { "1" }));
        }

        private string NetworkSetup(string[] a)
        {
            if (a.Length == 0) return "* " + NetAddress + " " + NetMask + " " + NetGateway + " " + Mac + " " + (Dhcp ? "1" : "0");
            if (a.Length != 4 || !a.Take(3).All(IsAddress) || (a[3] != "0" && a[3] != "1")) return "?BAD ADDRESS";
            NetAddress = a[0];
            NetMask = a[1];
            NetGateway = a[2];
            Dhcp = a[3] == "1";
            return "*";
        }

        private static bool IsAddress(string s)
        {
            string[] parts = s.Split('.');
            int n;
            return parts.Length == 4 && parts.All(p => int.TryParse(p, out n) && n >= 0 && n <= 255);
        }

        private void TickLoop()
        {
            while (Running)
            {
                Thread.Sleep(10);
                lock (this) Tick();
            }
        }

        private void Tick()
        {
            double now = Now;
            if (ThermalState == "INTEGRATING" && now >= IntegrationEnd)
            {
                LastEnergy = Reading(PendingEnergy);
                EnergyReady = true;
                ThermalState = "READY";
            }
            if (!BootMode && LaserOn && PulseRate > 0 && now >= NextPulse)
            {
                NextPulse = Math.Max(NextPulse + 1 / PulseRate, now);
                Pulse();
            }
            if ((CS_Mode == 4 || CS_Mode == 6) && now >= NextFreqRecord)
            {
                NextFreqRecord = now + 1;
                AddRecord(0x0A, (float)(LaserOn ? PulseRate : 0));
            }
            if (PendingCount > 0 && Client != null) SendBlock();
        }

        private void Pulse()
        {
            double energy = PulseEnergy * Noise(0.01);
            if (Head == "TH" && MeasureMode == 3 && ThermalState == "ARMED")
            {
                ThermalState = "INTEGRATING";
                IntegrationEnd = Now + IntegrationSeconds;
                PendingEnergy = energy;
            }
            if (Head != "PY") return;
            string value = Reading(energy);
            LastEnergy = value;
            EnergyReady = true;
            bool drop = DropNextPulse;
            DropNextPulse = false;
            switch (CS_Mode)
            {
                case 2:
                    if (!drop && Client != null) Send(Client, "*" + value + "\r\n");
                    break;
                case 3:
                    AsciiIndex++;
                    if (!drop && Client != null) Send(Client, "*" + AsciiIndex + " " + TimeStamp + " " + value + "\r\n");
                    break;
                case 6:
                    foreach (double shape in new[] { 0.2, 1.0, 0.6, 0.2 }) AddRecord(0x0C, (float)(shape * energy / FullScale(energy) * 32767));
                    goto case 4;
                case 4:
                    if (drop)
                    {
                        if (PendingCount > 0) SendBlock();
                        RecordIndex = (RecordIndex + 1) & 0xFFFF;
                    }
                    else AddRecord((byte)(value == "OVER" ? 0x01 : 0x00), (float)energy);
                    break;
            }
        }

        // Record: code, 24-bit time stamp in us, 32-bit float, all little-endian
        private void AddRecord(byte code, float value)
        {
            if (PendingCount == 0) PendingFirstIndex = RecordIndex;
            uint ts = TimeStamp;
            PendingRecords.AddRange(new[] { code, (byte)ts, (byte)(ts >> 8), (byte)(ts >> 16) });
            PendingRecords.AddRange(BitConverter.GetBytes(value));
            PendingCount++;
            RecordIndex = (RecordIndex + 1) & 0xFFFF;
        }

        // Header: 55 AA 55 AA, FE, mode, index of the first record, number of records, six zero bytes
        private void SendBlock()
        {
            byte[] header = { 0x55, 0xAA, 0x55, 0xAA, 0xFE, (byte)CS_Mode, (byte)PendingFirstIndex, (byte)(PendingFirstIndex >> 8),
                              (byte)PendingCount, (byte)(PendingCount >> 8), 0, 0, 0, 0, 0, 0 };
            byte[] block = header.Concat(PendingRecords).ToArray();
            PendingRecords.Clear();
            PendingCount = 0;
            if (SplitNextBlock)
            {
                SplitNextBlock = false;
                int half = block.Length / 2;
                Send(Client, block, 0, half);
                Monitor.Exit(this);
                try { Thread.Sleep(150); }
                finally { Monitor.Enter(this); }
                if (Client != null) Send(Client, block, half, block.Length - half);
                return;
            }
            Send(Client, block, 0, block.Length);
        }
    }
}
