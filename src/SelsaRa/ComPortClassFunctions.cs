/*
 * Wraps one serial port for talking to a device. ComPortEnable closes any port already held and,
 * when enable is set, opens the named port as 8N1 at the stored baud rate; a failed open leaves no
 * port. SendCommandComPort frames one command with "$" and '\r', sends it and reads the reply byte
 * by byte. The reply starts at the first '*' or '?' and ends at the next carriage return after it;
 * bytes before that start appear only in the raw copy. Failures come back as
 * SensorWindow.CommandError values, not as exceptions.
 */
using System;
using System.IO.Ports;
using System.Text;
using System.Windows.Forms;

namespace SelsaRa
{
    // RS232/USB connection to a device
    public class ComPortClassFunctions
    {
        public int baud_rate;
        private SerialPort Port;
        private const int ReplyTimeoutMs = 20000;      // long enough for the flash erase "ES"

        public ComPortClassFunctions(int baud_rate)
        {
            this.baud_rate = baud_rate;
        }

        public static string[] PresentComPortNames()
        {
            return SerialPort.GetPortNames();
        }

        public bool IsOpen()
        {
            return Port != null && Port.IsOpen;
        }

        public bool ComPortEnable(string port, bool enable, bool errMsgEn = true)
        {
            try
            {
                if (Port != null)
                {
                    Port.Close();
                    Port = null;
                }
                if (enable)
                {
                    Port = new SerialPort(port, baud_rate, Parity.None, 8, StopBits.One);
                    Port.Encoding = Encoding.GetEncoding(28591);    // every character 0..255 goes out as one byte
                    Port.ReadTimeout = ReplyTimeoutMs;
                    Port.WriteTimeout = 2000;
                    Port.Open();
                }
                return true;
            }
            catch (Exception e)
            {
                Port = null;
                if (errMsgEn)
                {
                    MessageBox.Show("Open " + port + " failed: " + e.Message, port, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                return false;
            }
        }

        /// <summary>
        /// comm is rewritten in place to the framed form, so "VE" becomes "$VE\r" and the caller
        /// sees exactly what went out.
        /// </summary>
        public SensorWindow.CommandError SendCommandComPort(ref string comm, string ReplyExpected, out string ANS, out string ANStemp)
        {
            comm = "$" + comm + "\r";
            ANS = "";
            ANStemp = "";
            if (!IsOpen())
            {
                return SensorWindow.CommandError.Connect;
            }
            try
            {
                // Old input is dropped first so the bytes read below belong to this command's
                // reply.
                Port.DiscardInBuffer();
                Port.Write(comm);
            }
            catch
            {
                return SensorWindow.CommandError.Sending;
            }
            StringBuilder received = new StringBuilder();
            int start = -1;
            try
            {
                while (true)
                {
                    // Each ReadByte waits up to ReplyTimeoutMs; a timeout throws and returns
                    // Receiving, with the bytes read so far in ANStemp.
                    char c = (char)Port.ReadByte();
                    received.Append(c);
                    if (start < 0 && (c == '*' || c == '?'))
                    {
                        start = received.Length - 1;
                    }
                    else if (start >= 0 && c == '\r')
                    {
                        break;
                    }
                }
            }
            catch
            {
                ANStemp = received.ToString();
                return SensorWindow.CommandError.Receiving;
            }
            ANStemp = received.ToString();
            // Example: raw "xy*1.5\r" gives ANS "*1.5\r", the carriage return included.
            ANS = ANStemp.Substring(start);
            // An empty ReplyExpected accepts any reply, also one that starts with '?'.
            if (ReplyExpected != "" && !ANS.Contains(ReplyExpected))
            {
                return SensorWindow.CommandError.Reply;
            }
            return SensorWindow.CommandError.AllOk;
        }
    }
}
