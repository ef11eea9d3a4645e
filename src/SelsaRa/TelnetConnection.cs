/*
 * Keeps a TCP link to a device and talks to it as a Telnet peer. The constructor pings the host,
 * connects and, in debug mode, rotates and opens a log file; Write and WriteLine send ASCII
 * commands. ReceiveCommandReply polls ParseTelnet, which drains the socket, answers Telnet option
 * requests and collects the text, until a reply that starts with '*' or '?' and ends in CR arrives
 * or 6 seconds pass. ParseRAW_tcp is a raw alternative to ParseTelnet, and CHECK_CONNECTION probes
 * the link when no bytes are waiting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.IO;

namespace SelsaRa
{
    class TelnetConnection
    {
        /// <summary>
        /// Null if the ping failed or the connect threw, which ConnectionStatus checks for.
        /// </summary>
        public TcpClient tcpSocket;
        /// <summary>
        /// Open only in debug mode and null otherwise; every write to it is guarded by a null
        /// check.
        /// </summary>
        public StreamWriter TelnetLogFile=null;
        SensorWindow sensorWindow;
        /// <summary>
        /// Limit for one ReceiveCommandReply call, in milliseconds.
        /// </summary>
        private const int TimeForWaitReplayMs=6000;
        private bool TelnetLogFileEn=false;

        /// <summary>
        /// OK reports success. The ping comes first, so an unreachable host returns false without a
        /// TCP connect attempt, and any exception during connect also gives false.
        /// </summary>
        public TelnetConnection(string Hostname, int Port, out bool OK, SensorWindow SWT)
        {
            TelnetLogFileEn=GlobalFunctions.DebugModeEn;
            sensorWindow = SWT;
            TelnetLogFile = null;
            try
            {
                Cursor.Current = Cursors.WaitCursor;
                if (GlobalFunctions.CheckConnectionsPing(Hostname))
                {
                    tcpSocket = new TcpClient(Hostname, Port);
                    MySocket = tcpSocket.Client;
                    // Sends block for at most 2 seconds, and the receive buffer is 10,000,000
                    // bytes.
                    tcpSocket.SendTimeout = 2000;
                    tcpSocket.ReceiveBufferSize = 10000000;
                    OK = true;

                    //Create log file.
                    //Create few copies of log files but no more then 4 --> time to time clean all.
                    //Need to use for checks of problems of crash or freezing.
                    //Other option is Debug log also.
                    try
                    {
                        if (TelnetLogFileEn)
                        {
                            String FileName = "TELNET(" + Hostname + ")";
                            // Rotation runs from the oldest copy down so each file is copied
                            // before it is overwritten: _3 to _4, _2 to _3, _1 to _2, then the
                            // current log to _1, keeping up to five files; the new log is then
                            // created empty.
                            if (File.Exists(FileName + "_3.buf"))
                            {
                                File.Copy(FileName + "_3.buf", FileName + "_4.buf", true);
                            }
                            if (File.Exists(FileName + "_2.buf"))
                            {
                                File.Copy(FileName + "_2.buf", FileName + "_3.buf", true);
                            }
                            if (File.Exists(FileName + "_1.buf"))
                            {
                                File.Copy(FileName + "_1.buf", FileName + "_2.buf", true);
                            }
                            if (File.Exists(FileName + ".buf"))
                            {
                                File.Copy(FileName + ".buf", FileName + "_1.buf", true);
                            }
                            TelnetLogFile = new System.IO.StreamWriter("TELNET(" + Hostname + ").buf", false, Encoding.Default);
                        }
                    }
                    catch
                    {
                        // A logging failure only turns logging off; OK stays true.
                        TelnetLogFileEn = false;
                        TelnetLogFile = null;
                    }
                }
                else
                {
                    OK = false;
                }
            }
            catch
            {
                OK = false;
            }
            Cursor.Current = Cursors.Default;
            return;
        }

        public void TelnetLogFileFlush()
        {
            if (TelnetLogFile != null)
            {
                TelnetLogFile.Flush();
            }
        }

        /// <summary>
        /// Closes the log, then the socket, and returns whether the link was up just before
        /// closing; any exception, such as one from a null socket, gives false.
        /// </summary>
        public bool TelnetDisconnection()
        {
            if (TelnetLogFile != null)
            {
                TelnetLogFile.Close();
                TelnetLogFile = null;
            }
            try
            {
                bool connected = ConnectionStatus();
                tcpSocket.Close();
                return connected;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Adds the LF terminator, sends, and logs the line with a timestamp through
        /// GlobalFunctions.CangeBinaryCodesToString.
        /// </summary>
        public void WriteLine(string cmd)
        {
            cmd += "\n";
            Write(cmd);
            if (TelnetLogFile != null)
            {
                TelnetLogFile.Write(GlobalFunctions.DateTimeString() + "Write : " + GlobalFunctions.CangeBinaryCodesToString(cmd));
            }
        }

        public void Write(string cmd)
        {
            // When the link is down nothing is sent, and the void return gives the caller no sign
            // of it.
            if (!ConnectionStatus())
                return;
            cmd = cmd.Replace("\0xFF", "\0xFF\0xFF");
            byte[] buf = System.Text.Encoding.ASCII.GetBytes(cmd);
            tcpSocket.GetStream().Write(buf, 0, buf.Length);
        }

        /// <summary>
        /// Steps of ReceiveCommandReply: find where the reply starts, check its first char, then
        /// find its end; TimeOut and Error end the call with false.
        /// </summary>
        enum WaitReplyState
        { 
            WaitEchoCMD,
            CheckStartReply,
            WaitEndReply,
            TimeOut,
            Error,
            Finish
        };
        /// <summary>
        /// Polls without sleeping: each pass drains the socket through ParseTelnet into
        /// ultimateReplay, updates the elapsed time and moves the state at most one step. On
        /// success ANS runs from the reply's '*' or '?' up to and including the first CR after it,
        /// and true is returned even for a '?' reply; on failure ANS holds a '?' message. TimeOutUs
        /// gives the elapsed time in microseconds.
        /// </summary>
        public bool ReceiveCommandReply(String inCMD,out string ANS,out String ultimateReplay, out int TimeOutUs)
        {
            WaitReplyState WaitRepSt = WaitReplyState.WaitEchoCMD;
            ANS = "?FAIL\r\n";
            TimeOutUs = 0;                      //Timeout in micro sec.
            double TimeOut = 0;               //Timeout in ms.

            StringBuilder sb = new StringBuilder();
            DateTime cmdTime = DateTime.Now;
            char GoodAns = '*';
            char BadAns = '?';
            const string EndInSign = "\r";
            int StartSign = 0;
            int EndSign = 0;
            bool CondiAns = true;
            ultimateReplay = "";

            if (!ConnectionStatus())
            {
                ANS = "?NOT CONNECTION\r\n";
                return false;
            }

            while (CondiAns == true)
            {
                try
                {
                    ParseTelnet(sb);
                    ultimateReplay = ultimateReplay + sb.ToString();
                    sb.Clear();
                }
                catch
                {
                    if (TelnetLogFile != null)
                    {
                        TelnetLogFile.Write(GlobalFunctions.DateTimeString() + "Telnet receive error" + ultimateReplay);
                    }
                    return false;
                }

                TimeOut = DateTime.Now.Subtract(cmdTime).TotalMilliseconds;
                TimeOutUs = Convert.ToInt32(1000 * TimeOut);
                // Checked before the switch on every pass, so a reply that completes after 6
                // seconds still times out.
                if (TimeOut > TimeForWaitReplayMs)
                {
                    WaitRepSt = WaitReplyState.TimeOut;
                }
                switch (WaitRepSt)
                {
                    case WaitReplyState.TimeOut:
                        {
                            if (TelnetLogFile != null)
                            {
                                TelnetLogFile.Write(GlobalFunctions.DateTimeString() + "Telnet Timeout (" + GlobalFunctions.CangeBinaryCodesToString(ultimateReplay) + ")");
                            }
                            ANS = "?TELNET TIMEOUT\r\n";
                            return false;
                        }
                    case WaitReplyState.WaitEchoCMD:
                        {
                            if (sensorWindow.TelnetEchoEnFlag)         //The echo of commands from device is enabled.
                            {                                                      //Wait echo of command.
                                // With echo on, the reply is taken to start after the echoed
                                // command plus one char, counted as the length of "\n": for a
                                // 4-char command echoed at index 0, StartSign is 5.
                                if (ultimateReplay.Contains(inCMD))
                                {
                                    WaitRepSt = WaitReplyState.CheckStartReply;
                                    StartSign = ultimateReplay.IndexOf(inCMD) + inCMD.Length + "\n".Length;
                                }
                            }
                            else                                                    //The echo of commands from device is disabled.
                            {                                                       //Just look for * or ?
                                // With echo off, the first '*' anywhere is used when there is one,
                                // and only then the first '?'.
                                if (ultimateReplay.Contains(GoodAns))
                                {
                                    StartSign = ultimateReplay.IndexOf(GoodAns);
                                    WaitRepSt = WaitReplyState.CheckStartReply;
                                }
                                else if (ultimateReplay.Contains(BadAns))
                                {
                                    StartSign = ultimateReplay.IndexOf(BadAns);
                                    WaitRepSt = WaitReplyState.CheckStartReply;
                                }
                            }
                        }
                        break;
                    case WaitReplyState.CheckStartReply:
                        {
                            // Waits until the char at StartSign has arrived; anything other than
                            // '*' or '?' in that place is an error.
                            if (StartSign < ultimateReplay.Length)
                            {
                                char TemCharAnalisis = ultimateReplay[StartSign];
                                if (TemCharAnalisis == GoodAns || TemCharAnalisis == BadAns)    //Need check also on problem cases.
                                {
                                    WaitRepSt = WaitReplyState.WaitEndReply;
                                }
                                else
                                {
                                    WaitRepSt = WaitReplyState.Error;
                                }

                            }
                        }
                        break;
                    case WaitReplyState.WaitEndReply:
                        {
                            // The end is the first CR at or after the start.
                            int en = ultimateReplay.IndexOf(EndInSign, StartSign);
                            if (en > -1)
                            {
                                EndSign = en;
                                WaitRepSt = WaitReplyState.Finish;
                            }
                        }
                        break;
                    case WaitReplyState.Error:
                        {
                            if (TelnetLogFile != null)
                            {
                                TelnetLogFile.Write(GlobalFunctions.DateTimeString() + "Receive Error (" + ultimateReplay + ")");
                            }
                            ANS = "?RECEIVE ERROR\r\n";                            
                            return false;
                        }
                    case WaitReplyState.Finish:
                        {
                            // The CR is included: start 0 and end 4 in "* OK\r" give the 5-char "*
                            // OK\r".
                            ANS = ultimateReplay.Substring(StartSign, (EndSign - StartSign + 1));
                            if (TelnetLogFile != null)
                            {
                                TelnetLogFile.Write(GlobalFunctions.DateTimeString() + "Read: " + GlobalFunctions.CangeBinaryCodesToString(ultimateReplay));
                            }
                            return true;
                        }
                    default:
                        break;
                }
            }

            return true;
        }

        public bool IsConnected
        {
            get
            {
                // TcpClient.Connected reflects the socket as of its last operation, not a live
                // check.
                return tcpSocket.Connected;
            }
        }

        /// <summary>
        /// False when the socket was never created.
        /// </summary>
        public bool ConnectionStatus()
        {
            if (tcpSocket != null)
            {
                return IsConnected;
            }
            return false;
        }

        /// <summary>
        /// Telnet command codes: IAC starts a command, and a doubled IAC stands for one data byte
        /// 0xFF.
        /// </summary>
        private enum Verbs
        {
            WILL = 251,
            WONT = 252,
            DO = 253,
            DONT = 254,
            IAC = 255
        }

        /// <summary>
        /// Suppress Go Ahead, the only option ParseTelnet agrees to.
        /// </summary>
        private enum Options
        {
            SGA = 3
        }

        //Only RAW read (no IAC handling).
        public bool ParseRAW_tcp(List<byte> data)
        {
            int _byteRead;

            // With nothing waiting, returns the connection probe's result; otherwise appends every
            // available byte without Telnet handling and returns true.
            if (tcpSocket.Available == 0)                       //No incoming bytes
            {
                return CHECK_CONNECTION();
            }
            while (tcpSocket.Available > 0)                     //Read all that exists.
            {
                _byteRead = (byte)tcpSocket.GetStream().ReadByte();
                data.Add((byte)_byteRead);
            }

            return true;
        }

        //WE Use this function to check connection from time to time.
        private bool CHECK_CONNECTION()
        {
            // Sends zero bytes in non-blocking mode: success or the one native error code listed
            // counts as connected, any other socket error as lost, and finally restores the
            // blocking mode.
            bool wasBlocking = MySocket.Blocking;
            try
            {
                byte[] tmp = new byte[1];
                MySocket.Blocking = false;
                MySocket.Send(tmp, 0, 0);
                return (true);
            }
            catch (SocketException e)
            {
                if (e.NativeErrorCode.Equals(10035))
                {
                    return true;
                }
                return (false);
            }
            finally
            {
                MySocket.Blocking = wasBlocking;
            }
        }

        /// <summary>
        /// Set from tcpSocket.Client in the constructor and used here by CHECK_CONNECTION.
        /// </summary>
        public Socket MySocket;

        /// <summary>
        /// Drains every waiting byte into sb. Plain bytes are appended as chars, IAC IAC becomes
        /// one 0xFF char, a DO, DONT, WILL or WONT request is answered at once, and any other byte
        /// after IAC is dropped.
        /// </summary>
        public void ParseTelnet(StringBuilder sb)
        {
            int _byteRead;
            byte answerByte;
            int cmdByte;

            while (tcpSocket.Available > 0)                     //Read all that exists.
            {
                _byteRead = tcpSocket.GetStream().ReadByte();
                switch (_byteRead)
                {
                    case -1:
                        continue;                               //Read all available single cherecter only
                    case (int)Verbs.IAC:   //Sign that next characters is not TXT symbols.  Call Verbs are all symbols that comes with IAC command.
                        {
                            cmdByte = tcpSocket.GetStream().ReadByte();
                            if (cmdByte == -1)
                            {
                                continue;
                            }
                            switch (cmdByte)
                            {
                                case (int)Verbs.IAC:                //The next is 0xff symbol then harwer is not IAC.
                                {
                                    sb.Append((char)cmdByte); 
                                    break;
                                }
                                case (int)Verbs.WILL:             //Standart telnet protocol request. Most use 0xfd and 0xfe so we use it also.
                                case (int)Verbs.WONT:
                                case (int)Verbs.DO:
                                case (int)Verbs.DONT:
                                {
                                    int optionByte = tcpSocket.GetStream().ReadByte();
                                    // A missing option byte drops the request without a reply.
                                    if (optionByte == -1)
                                    {
                                        break;
                                    }
                                    // The reply is IAC, a verb, then the same option. For SGA, a
                                    // DO gets WILL and anything else gets DO; for other options, a
                                    // DO gets WONT and anything else gets DONT, so only SGA is
                                    // accepted.
                                    tcpSocket.GetStream().WriteByte((byte)Verbs.IAC);
                                    if (optionByte == (byte)Options.SGA)
                                    {
                                        tcpSocket.GetStream().WriteByte(cmdByte == (byte)Verbs.DO ? (byte)Verbs.WILL : (byte)Verbs.DO);
                                    }
                                    else
                                    {
                                        tcpSocket.GetStream().WriteByte(cmdByte == (byte)Verbs.DO ? (byte)Verbs.WONT : (byte)Verbs.DONT);
                                    }

                                    tcpSocket.GetStream().WriteByte((byte)optionByte);
                                }
                                break;
                            }
                            break;
                        }
                    default:            //Incoming txt symbols.
                        {
                            answerByte = (byte)_byteRead;
                            sb.Append((char)answerByte);
                            break;
                        }
                }
            }
        }

    }
}
