/*
 * Static helpers for a serial and network measurement UI. They render command strings for display,
 * with binary commands shown as hex bytes, and parse and print numbers with SI prefix letters.
 * They also compute min, max, average and standard deviation over a circular buffer of readings,
 * check baud rates against a fixed list, ping a host, rotate a file and build timestamp prefixes
 * for log lines. MessagePopUp writes its log entries with the DateTimeString prefix, and
 * TestAllRAngeNoise feeds a fixed slice of readings into StatisticCalculation. DefaultBaudRate,
 * BaudRates and DebugModeEn are static state shared by every caller.
 */
using System;
using System.Linq;
using System.IO;
using System.Windows.Forms;


using System.Net;
using System.Net.NetworkInformation;


namespace SelsaRa
{
public class GlobalFunctions
{
    /// <summary>
    /// The relative path is resolved against the process's current working directory, not the
    /// executable's folder.
    /// </summary>
    public static bool DebugGroupBoxEn()
    {
        if (File.Exists("test.test"))
            return true;
        else
            return false;
    }
    /// <summary>
    /// The match is on a substring, so the marker may appear anywhere in the command, not only at
    /// its start.
    /// </summary>
    public static bool BinaryCommand(string comm)
    {
        if (comm.Contains("$WX") || comm.Contains("$WJ"))
            return true;
        else
            return false;
    }
    /// <summary>
    /// For binary commands the first three characters are kept verbatim and each later character
    /// becomes a hex tag, so "$WX" followed by chars 0x01 and 0x02 gives "$WX[0x01][0x02]". Any
    /// other string only has its control characters made visible, so "ABC\r\n" gives "ABC[CR][LF]".
    /// </summary>
    public static string CangeBinaryCodesToString(string st)
    {
        string ss = st;
        if (BinaryCommand(st))
        {
            ss = st.Substring(0, 3);
            string ss1 = st.Substring(3);
            for (int i = 0; i < ss1.Length; i++)
            {
                // The byte cast keeps only the low 8 bits of the char, so characters above 0xFF
                // print as their low byte.
                byte bb = (byte)ss1[i];
                ss += "[0x" + bb.ToString("X2") + "]";
            }
        }
        else
        {
            ss = ss.Replace("\r", "[CR]");
            ss = ss.Replace("\n", "[LF]");
        }
        return ss;
    }
    
    public static ushort ReverseBytes(ushort value)
    {
        // Swaps the two bytes, so 0x1234 becomes 0x3412.
        return (ushort)((value & 0xffU) << 8 | (value & 0xff00U) >> 8);

    }
    /// <summary>
    /// Shows the message with source as the window title, then appends it to logfile if one is
    /// given. Because DateTimeString begins with CRLF, each entry starts on a new line.
    /// </summary>
    public static void MessagePopUp(string mess, ref StreamWriter logfile, string source)
    {
        try
        {
            MessageBox.Show(mess, source);
            if (logfile != null)
            {
                logfile.Write(DateTimeString() + "PopUp message: " + mess);
            }
        }
        catch (Exception e)
        {
            // If showing or logging throws, the failure is written to the main window's global log
            // instead, provided that log exists.
            if (MainWindow.GlobalLogFile != null)
            {
                MainWindow.GlobalLogFile.Write(DateTimeString() + "Error:" + mess + " !!! Exception: " + e.ToString());
            }
        }
    }
    /// <summary>
    /// Needs at least 300 readings collected and a val array of at least 300 elements. It takes
    /// elements 150 to 299 and asks StatisticCalculation for a 10000 ms window ending at index 149
    /// of the copy. Returns false with an all-zero stVal when fewer readings are counted.
    /// </summary>
    public static bool TestAllRAngeNoise(double[] val, double AvrTimeOutsUs, int last_count, out StatisticStruct stVal)
    {
        double[] val1=new double[150];
        // Each field of the out struct is set here so it is definitely assigned on the false path
        // too.
        stVal.Average = 0; stVal.Maximum = 0; stVal.Minimum = 0; stVal.STDev = 0;
        if (last_count >= 300)
        {
            Array.Copy(val, 150, val1, 0, 150);//copy the second half of the array into the first
            stVal = StatisticCalculation(val1, AvrTimeOutsUs, 149, 10000);
            return true;
        }
        return false;
    }

    public enum MeasurementUnit
    {
        UNKNOWN = 0,
        POWER = 1,
        ENERGY = 2,
        RAW = 3,
        AMPS = 4
    }

    /// <summary>
    /// RAW values get no suffix, and UNKNOWN or any unlisted value falls back to watts.
    /// </summary>
    public static string CurrentUnitsSuffix(MeasurementUnit Unit)
    {
        switch (Unit)
        {
            case MeasurementUnit.POWER:
                return "W";
            case MeasurementUnit.ENERGY:
                return "J";
            case MeasurementUnit.AMPS:
                return "A";
            case MeasurementUnit.RAW:
                return "";
            default:
                return "W";

        }
    }

    /// <summary>
    /// Strips the trailing unit letter, then a prefix letter if one is recognised. It returns the
    /// mantissa and the power-of-ten exponent separately and does not scale the value. For example,
    /// "12.5mW" gives fValue 12.5 and suffix_exp -3, while "5W" gives 5 and 0. Input shorter than
    /// two characters throws before the try block.
    /// </summary>
    public static void FromEngineeringFormatToVal(string val_txt, out double fValue, out double suffix_exp)
    {
        suffix_exp = 0;
        fValue=0;
        val_txt = val_txt.Substring(0, val_txt.Length - 1);//remove measurement letter from the end
        char suffix = val_txt[val_txt.Length - 1];
        bool SuffixNotFound = false;
        {
            switch (suffix)
            {

                case 'B':
                    suffix_exp = 15;
                    break;
                case 'T':
                    suffix_exp = 12;
                    break;
                case 'G':
                    suffix_exp = 9;
                    break;
                case 'M':
                    suffix_exp = 6;
                    break;
                case 'K':
                    suffix_exp = 3;
                    break;

                case 'k':
                    suffix_exp = 3;
                    break;
                case 'm':
                    suffix_exp = -3;
                    break;
                case 'u':
                    suffix_exp = -6;
                    break;
                case 'n':
                    suffix_exp = -9;
                    break;
                case 'p':
                    suffix_exp = -12;
                    break;
                case 'f':
                    suffix_exp = -15;
                    break;
                case 'a':
                    suffix_exp = -18;
                    break;

                // A last character that is not a prefix, such as a digit, stays part of the
                // number.
                default:
                    SuffixNotFound = true;
                    suffix_exp = 0;
                    break;

            
            }
        }


        //remove suffix
        val_txt = val_txt.Substring(0, val_txt.Length - (SuffixNotFound ? 0 : 1));//if suffix not found remove 0 symbols, else remove 1 symbol
        try
        {
            // Parsing follows the current culture's decimal separator. On failure fValue stays 0,
            // but suffix_exp keeps any exponent already found.
            fValue = Convert.ToDouble(val_txt);
        }
        catch
        {
            return;
        }


    }
    /// <summary>
    /// Uses three as the digit budget.
    /// </summary>
    public static string EngineeringFormat(double val, double ExponetFactor)
    {
        return EngineeringFormat(val, ExponetFactor, 3);
    }
    /// <summary>
    /// Returns val scaled to an SI prefix and followed by the prefix letter. With ExponetFactor 0
    /// the prefix comes from the magnitude of val. Otherwise it comes from the range ExponetFactor
    /// falls in, so several values can share one fixed prefix.
    /// </summary>
    public static string EngineeringFormat(double val, double ExponetFactor, int MaxNumbersSymbolsAfterDot)
    {
        string suffix;
        double suffix_exp = 1;

        // OrigVal keeps the sign for printing, while val is made positive so the range tests work
        // on magnitude only, so -0.0123 prints as "-12.30m".
        double OrigVal = val;

         string format;

        if (val < 0)
            val = -val;

        //define which suffix is put after val
        if (ExponetFactor == 0)
            {
            if (val > 999999999)
            { suffix = ""; suffix_exp = 1; }
            else if (val >= 1000000000000000)
            { suffix = "B"; suffix_exp = 1000000000000000; }
            else if (val >= 1000000000000)
            { suffix = "T"; suffix_exp = 1000000000000; }
            else if (val >= 1000000000)
            { suffix = "G"; suffix_exp = 1000000000; }
            else if (val >= 1000000)
            { suffix = "M"; suffix_exp = 1000000; }
            else if (val >= 1000)
            { suffix = "k"; suffix_exp = 1000; }
            else if (val >= 1)
            { suffix = ""; suffix_exp = 1; }
            else if (val >= 0.001)
            { suffix = "m"; suffix_exp = 0.001; }
            else if (val >= 0.000001)
            { suffix = "u"; suffix_exp = 0.000001; }
            else if (val >= 0.000000001)
            { suffix = "n"; suffix_exp = 0.000000001; }
            else if (val >= 0.000000000001)
            { suffix = "p"; suffix_exp = 0.000000000001; }
            else if (val >= 0.000000000000001)
            { suffix = "f"; suffix_exp = 0.000000000000001; }
            else if (val >= 0.000000000000000001)
            { suffix = "a"; suffix_exp = 0.000000000000000001; }
            else
            { suffix = ""; suffix_exp = 1; }
        }
        else
        {
            // For example, an ExponetFactor of 10000 selects "k" whatever val is.
            if ((ExponetFactor >= 1000000000000000))
                    { suffix = "B"; suffix_exp = 1000000000000000; }
                else if ((ExponetFactor >= 1000000000000) && (ExponetFactor <1000000000000000))
                    { suffix = "T"; suffix_exp = 1000000000000; }
                 else if ((ExponetFactor >= 1000000000) && (ExponetFactor <1000000000000))
                    { suffix = "G"; suffix_exp = 1000000000; }
                 else if ((ExponetFactor >= 1000000) && (ExponetFactor <1000000000))
                    { suffix = "M"; suffix_exp = 1000000; }
                 else if ((ExponetFactor >= 1000) && (ExponetFactor < 1000000))
                    { suffix = "k"; suffix_exp = 1000; }
                 else if ((ExponetFactor >= 1) && (ExponetFactor < 1000))
                    { suffix = ""; suffix_exp = 1; }
                 else if ((ExponetFactor >= 0.001) && (ExponetFactor < 1))
                    { suffix = "m"; suffix_exp = 0.001; }
                 else if ((ExponetFactor >= 0.000001)&&(ExponetFactor<0.001))
                    { suffix = "u"; suffix_exp = 0.000001; }
                 else if ((ExponetFactor >= 0.000000001) && (ExponetFactor < 0.000001))
                    { suffix = "n"; suffix_exp = 0.000000001; }
                 else if ((ExponetFactor >= 0.000000000001)&&(ExponetFactor<0.000000001))
                    { suffix = "p"; suffix_exp = 0.000000000001; }
                 else if ((ExponetFactor >= 0.000000000000001)&&(ExponetFactor<0.000000000001))
                    { suffix = "f"; suffix_exp = 0.000000000000001; }
                 else if ((ExponetFactor >= 0.000000000000000001)&&(ExponetFactor<0.000000000000001))
                    { suffix = "a"; suffix_exp = 0.000000000000000001; }
                 else
                    { suffix = ""; suffix_exp = 1; }
        }


        //devide val by suffix value
        val /= suffix_exp;
        OrigVal/=suffix_exp;

        int DecimalPoint=0;

        if (ExponetFactor == 0)//use original value
        {
            // The integer digits come from a truncated log10. For val 0.0123 scaled to 12.3 this
            // gives 1, leaving 3 - 1 = 2 decimals and the result "12.30m". A value in [1,10) gets
            // three decimals.
            int SymbolsBeforeDot = (int)Math.Log10(val);
            DecimalPoint = MaxNumbersSymbolsAfterDot - SymbolsBeforeDot;
  }
        else
        {
            // With ExponetFactor 10000 and prefix k this gives 4 - 3 = 1, so two decimals are
            // left, and val 12340 prints as "12.34k".
            int Złożoność=(int)Math.Log10(ExponetFactor);
            int Divisor = (int)Math.Log10(suffix_exp);
            DecimalPoint = MaxNumbersSymbolsAfterDot - (Złożoność - Divisor);
        }
    

        string SymbolsAfterDot="0";
        // A DecimalPoint outside 0 to 11, including a negative one, falls back to three decimals.
        switch(DecimalPoint)
        {
            case 0: SymbolsAfterDot="0"; break;
            case 1: SymbolsAfterDot="0.0"; break;
            case 2: SymbolsAfterDot="0.00"; break;
            case 3: SymbolsAfterDot="0.000"; break;
            case 4: SymbolsAfterDot="0.0000"; break;
            case 5: SymbolsAfterDot="0.00000"; break;
            case 6: SymbolsAfterDot="0.000000"; break;
            case 7: SymbolsAfterDot="0.0000000"; break;
            case 8: SymbolsAfterDot="0.00000000"; break;
            case 9: SymbolsAfterDot="0.000000000"; break;
            case 10: SymbolsAfterDot="0.0000000000"; break;
            case 11: SymbolsAfterDot="0.00000000000"; break;
            default: SymbolsAfterDot="0.000"; break;
        }

       

        // The custom format rounds to the chosen decimals and uses the current culture's decimal
        // separator.
        format = OrigVal.ToString(SymbolsAfterDot);
        return format + suffix;
    }



    /// <summary>
    /// Walks backward from index last_count through a circular buffer of
    /// MAXIMUM_LENGTH_FOR_STATISTIC_ARRAY slots. It takes as many slots as fit in TimeForCalcMs at
    /// AvrTimeOutsUs per reading, then returns min, max, mean and sample standard deviation of the
    /// non-zero entries.
    /// </summary>
    public static StatisticStruct StatisticCalculation(double[] val, double AvrTimeOutsUs, int last_count, int TimeForCalcMs)
    {
         StatisticStruct RetVal;
        RetVal.Average = 0;
        RetVal.Maximum = 0;
        RetVal.Minimum = 0;
        RetVal.STDev = 0;
        // A zero period is treated as 1 us so the division below cannot be by zero.
        if (AvrTimeOutsUs == 0)
            AvrTimeOutsUs = 1;
        // The int cast applies only to the microsecond total. For example, 10000 ms at 100000 us
        // per reading gives 100 readings.
        double NumberOfAvrOutsToCount=(int)(TimeForCalcMs*1000.0)/AvrTimeOutsUs;
        // An oversized count, or exactly zero, becomes the full buffer length. A count between 0
        // and 1 is not caught here and truncates to zero below, which gives an all-zero result.
        if (NumberOfAvrOutsToCount > SensorWindow.MAXIMUM_LENGTH_FOR_STATISTIC_ARRAY || NumberOfAvrOutsToCount == 0)
        {
            NumberOfAvrOutsToCount = SensorWindow.MAXIMUM_LENGTH_FOR_STATISTIC_ARRAY;
        }
        
        double Average = 0;
        double STDev = 0;
        int val_count = 0;
        int TimeForCalculation = (int)NumberOfAvrOutsToCount;
        double[] TmpVal = new double[SensorWindow.MAXIMUM_LENGTH_FOR_STATISTIC_ARRAY];            

        for (int i = 0; i < TimeForCalculation; i++)
        {
            // Wraps below index 0. With last_count 2 and i equal to 3, last_count becomes 2 plus
            // the buffer length, so the slot read is the last one in the buffer.
            if (last_count < i)
                last_count += SensorWindow.MAXIMUM_LENGTH_FOR_STATISTIC_ARRAY;

            // Zero entries are skipped as empty slots, so only non-zero readings count toward
            // val_count.
            if (val[last_count - i] != 0)
            {
                TmpVal[val_count] = val[last_count - i];
                val_count++;
            }

        }
        // With fewer than two readings the n-1 deviation is undefined, so the all-zero struct is
        // returned.
        if (val_count < 2)

            return RetVal;

        double Minimum = TmpVal[0];
        double Maximum = TmpVal[0];

        for (int i = 0; i < val_count; i++)
        {
            if (Minimum > TmpVal[i])
                Minimum = TmpVal[i];
            if (Maximum < TmpVal[i])
                Maximum = TmpVal[i];
            Average += TmpVal[i];
        }
        Average /= val_count;
        RetVal.Average = Average;
        RetVal.Maximum = Maximum;
        RetVal.Minimum = Minimum;        
        
        for (int i = 0; i < val_count; i++)
        {
            STDev += Math.Pow(TmpVal[i] - Average, 2);
        }

        // Sample standard deviation with n-1. For readings 2 and 4 the mean is 3, the sum of
        // squares is 2, and the result is sqrt(2), about 1.414.
        RetVal.STDev = Math.Sqrt(STDev / (val_count - 1));
        // Deviations below a millionth of the minimum are reported as 0. A negative minimum makes
        // the threshold negative, so nothing is zeroed then.
        if (RetVal.STDev < RetVal.Minimum/1000000)
        {
            RetVal.STDev = 0;
        }

        return RetVal;
    }
    /// <summary>
    /// Repeats the replacement until the length stops changing, because a single pass halves runs
    /// of spaces rather than removing them. For example, four spaces become two, then one. Tabs and
    /// other whitespace inside the string are left alone.
    /// </summary>
    public static string RemoveDoubleSpaces(string st)
    {
        st = st.Trim();
        int i1 = 1;
        int i2 = 0;
        do
        {
            i1 = st.Length;
            st = st.Replace("  ", " ");
            i2 = st.Length;
        }
        while (i2 != i1);
        return st;
    }
    /// <summary>
    /// Waits up to 1000 ms for a reply. Any status other than Success returns false, and exceptions
    /// from Send, such as one for an unresolvable host, reach the caller.
    /// </summary>
    public static bool CheckConnectionsPing(string IP)
    {
        using (Ping ping = new Ping())
        {
            PingReply pingReply = ping.Send(IP,1000);
            if (pingReply.Status == IPStatus.Success)
                return true;
            else
                return false;
        }
    }


    /// <summary>
    /// Unlike the other helpers this needs an instance. It moves source over dest, replacing any
    /// existing dest. A missing source does nothing and still returns true. If the delete succeeds
    /// but the move throws, dest is gone and false is returned.
    /// </summary>
    public bool DoBackupFile(string source, string dest)
    {

        try
        {

            if (File.Exists(source))
            {
                if (File.Exists(dest))
                    File.Delete(dest);
                File.Move(source, dest);
            }
        }
        catch
        {
            return false;
        }
        return true;
    }
    /// <summary>
    /// Used by CheckBaudRate as the fallback when the requested rate is not listed.
    /// </summary>
    public static int DefaultBaudRate = 9600;

    /// <summary>
    /// Preloads outBD and index with the default rate, so a miss such as "1200" returns false with
    /// "9600" and index 1. An exact string match, such as "19200", returns true with index 2. If
    /// the default is not in BaudRates, the fallback index is -1.
    /// </summary>
    public static bool CheckBaudRate(string inBD, out string outBD, out int index)
    {
        int i = 0;
        index = Array.IndexOf(BaudRates, Convert.ToString(DefaultBaudRate));
        outBD = Convert.ToString(DefaultBaudRate);

        foreach (string s in BaudRates)
        {
            if (inBD == BaudRates[i])
            {
                outBD = s;
                index = i;
                return true;
            }
            i++;
            
        }
        return false;

    }
    /// <summary>
    /// The order matters because CheckBaudRate reports positions in this array.
    /// </summary>
    public static string[] BaudRates = { "4800", "9600", "19200", "38400", "57600", "115200" };

    public struct NetInterfacesPresents
    {
        public IPAddress IP;
        public IPAddress MaskIP;
        public IPAddress Start;
        public IPAddress End;
    }
    public enum SpecialMode
    {
        UNKNOWN = 0,
        REGULAR = 1,
        LOW_FREQ_POWER = 2,
        WFM_Mode = 3
    }
    /// <summary>
    /// Gives hours and minutes, a comma, then seconds with milliseconds and a trailing comma, for
    /// comma-separated log fields.
    /// </summary>
    public static string TimeString()
        {
            return DateTime.Now.ToString("HH:mm,ss.fff,");        
        }

        public static string DateTimeString()
        {
            // The leading CRLF starts each log entry on its own line. The '/' and ':' characters
            // are replaced by the current culture's date and time separators.
            return DateTime.Now.ToString("\r\ndd/MM/yy,HH:mm:ss.fff,");
        }
    public struct NetParametersForSetting
    {
        public System.Net.IPAddress Local;
        public System.Net.IPAddress Subnet;
        public System.Net.IPAddress Gateway;
        public System.Net.NetworkInformation.PhysicalAddress MAC;
        public bool DHCP_en;            //Enable disable DHCP bit
        public bool ResetAfterSaveERROM;//Reset after save into EROM
        public bool SetEn;              //Setup on/off
    }
    /// <summary>
    /// StatisticCalculation returns all four fields as zero when fewer than two non-zero readings
    /// were found.
    /// </summary>
    public struct StatisticStruct
    {
        public double STDev;
        public double Average;
        public double Maximum;
        public double Minimum;
    }
    public static bool DebugModeEn = false;
    
}
}
