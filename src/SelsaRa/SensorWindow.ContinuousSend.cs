/*
 * Parses a pyro sensor's continuous-send stream on a 20 ms timer tick. Each tick appends newly
 * received bytes to ReceivedRawData: raw bytes in the binary modes, or telnet text cast char by
 * char in the ASCII modes. It then cuts out whole binary blocks or whole text lines and leaves any
 * incomplete tail in the buffer for the next tick. Every pulse found goes through
 * CS_PulseReceived, which updates the inter-pulse time, the rate estimate and the CSV file before
 * printing. The same tick refreshes the statistics labels and requests a reconnect when the link
 * fails or binary data stops arriving.
 */
using System;
using System.Text;

namespace SelsaRa
{
    public partial class SensorWindow
    {
        private const int CS_ModeTickMs = 20;
        /// <summary>
        /// Starts as NO_Continuous, so the first tick in any continuous mode runs the reset block
        /// in the procedure.
        /// </summary>
        private ContinuousSendMode ParsedCS_Mode = ContinuousSendMode.NO_Continuous;
        /// <summary>
        /// While true, the next received index only sets the baseline for missed-pulse counting and
        /// adds nothing.
        /// </summary>
        private bool FirstBlockFlag = true;
        private bool FreqFromDevice = false;
        private uint MissedPulses = 0;

        // The binary modes send a record every second and write rows of their own under their headers
        private bool BinaryStreamRuns
        {
            get { return currentSensor.CS_Mode == ContinuousSendMode.PYRO_BINARY_CALC || currentSensor.CS_Mode == ContinuousSendMode.PYRO_BINARY_ADC_RAW; }
        }

        // Reads the pyro continuous-send stream (CS 2, 3, 4, 6)
        private void ReadMeasurementEnergyPyro_CS_Mode_Procedure()
        {
            // The timer is stopped while the tick runs and is re-armed at the end only if
            // CheckLinkConnectionStatus returns true.
            MeasurementTimerAct(false, 0);
            bool binary = BinaryStreamRuns;
            // On a mode change, bytes still buffered in the old format are dropped, and the
            // missed-pulse baseline, device frequency flag and silence timer restart.
            if (ParsedCS_Mode != currentSensor.CS_Mode)
            {
                ParsedCS_Mode = currentSensor.CS_Mode;
                ReceivedRawData.Clear();
                FirstBlockFlag = true;
                FreqFromDevice = false;
                MissedPulses = 0;
                TimeWithoutData = 0;
            }
            int before = ReceivedRawData.Count;
            bool linkOk = true;
            if (binary)
            {
                linkOk = TelnetConn.ParseRAW_tcp(ReceivedRawData);
            }
            else
            {
                StringBuilder sb = new StringBuilder();
                TelnetConn.ParseTelnet(sb);
                foreach (char c in sb.ToString())
                {
                    ReceivedRawData.Add((byte)c);
                }
            }
            int received = ReceivedRawData.Count - before;
            // Bytes are counted before the black-hole check, so the rate label still shows traffic
            // while data is being discarded.
            ReceivedBytesCount += (uint)received;
            max_buff = Math.Max(max_buff, ReceivedRawData.Count);
            // Silence is measured only in binary mode: each tick with no new bytes adds 20 ms, so
            // five empty ticks give 100 ms. ASCII mode resets it on every tick.
            TimeWithoutData = (received > 0 || !binary) ? 0 : TimeWithoutData + CS_ModeTickMs;

            if (BH_ON)
            {
                ReceivedRawData.Clear();
            }
            else if (binary)
            {
                ParseBinaryStream();
            }
            else
            {
                ParseAsciiStream();
            }

            DateTime now = DateTime.Now;
            double sinceUpdate = now.Subtract(UpdateLabel).TotalMilliseconds;
            if (sinceUpdate >= StatisticUdateTimeMs)
            {
                // Bytes per second are derived from the real elapsed time, so 5000 bytes over 500
                // ms show as 10000 B/s.
                ReceiveLabel.Text = (ReceivedBytesCount * 1000.0 / sinceUpdate).ToString("0") + "B/s max:" + max_buff.ToString();
                CloseSocketButton.BringToFront();               // the growing label must not cover the buttons under it
                BLACK_HOLE_button.BringToFront();
                ReceivedBytesCount = 0;
                UpdateLabel = now;
            }
            CS_mode_label.Text = "CS" + ((int)currentSensor.CS_Mode).ToString();
            CountMissPulseLabel.Text = MissedPulses.ToString();

            // A parse failure from ParseRAW_tcp or too long a silence switches the connection
            // state machine to reconnect.
            if (!linkOk || TimeWithoutData > TimeoutWithoutData_ms)
            {
                TimeWithoutData = 0;
                ConnectState = RenewConnectiontSate.StartReconnect;
            }
            if (CheckLinkConnectionStatus())
            {
                MeasurementTimerAct(true, CS_ModeTickMs);
            }
        }

        // Blocks: 16-byte header (55 AA 55 AA, FE, mode, first index, count), then 8-byte records
        private void ParseBinaryStream()
        {
            while (true)
            {
                int start = -1;
                // The marker is four bytes long, so the scan stops where fewer than four bytes
                // remain.
                for (int i = 0; i + 3 < ReceivedRawData.Count; i++)
                {
                    if (ReceivedRawData[i] == PacketStartIndeficator_0 && ReceivedRawData[i + 1] == PacketStartIndeficator_1 &&
                        ReceivedRawData[i + 2] == PacketStartIndeficator_2 && ReceivedRawData[i + 3] == PacketStartIndeficator_3)
                    {
                        start = i;
                        break;
                    }
                }
                if (start < 0)
                {
                    // With no marker found, the last three bytes are kept so that a marker split
                    // across two ticks is still found when its fourth byte arrives.
                    ReceivedRawData.RemoveRange(0, Math.Max(0, ReceivedRawData.Count - 3));
                    return;
                }
                ReceivedRawData.RemoveRange(0, start);
                if (ReceivedRawData.Count < INDICATOR_SIZE_BINARY)
                {
                    return;
                }
                byte[] header = ReceivedRawData.GetRange(0, INDICATOR_SIZE_BINARY).ToArray();
                // The record count is little-endian in bytes 8 and 9: bytes 03 00 give 3 records,
                // so the block is the header plus 3 eight-byte records.
                int count = header[8] | (header[9] << 8);
                int size = INDICATOR_SIZE_BINARY + count * ONE_MEASURE_PACKAGE_SIZE;
                // Only records already received are checked. A block can therefore be rejected
                // before it is complete, while a clean partial block waits.
                if (header[4] != START_HEADER_CODE || !BlockRecordsValid(size))
                {
                    // Dropping a single byte makes the next scan skip this false marker and find
                    // the next one.
                    ReceivedRawData.RemoveAt(0);                    // garbage: look for the next start marker
                    continue;
                }
                if (ReceivedRawData.Count < size)
                {
                    return;                                         // incomplete: the rest comes with the next tick
                }
                byte[] block = ReceivedRawData.GetRange(0, size).ToArray();
                ReceivedRawData.RemoveRange(0, size);
                uint index = (uint)(header[6] | (header[7] << 8));
                CountMissedPulses(index, MAX_INDEX_BINARY);
                // Remembers the index of the block's last record. With a 16-bit mask, a block
                // starting at 65534 with 3 records leaves oldIndex at 0.
                oldIndex = (index + (uint)count - 1) & MAX_INDEX_BINARY;
                for (int r = 0; r < count; r++)
                {
                    int p = INDICATOR_SIZE_BINARY + r * ONE_MEASURE_PACKAGE_SIZE;
                    // Each record is 8 bytes: a code at p, a 24-bit little-endian time stamp at
                    // p+1 to p+3, and a float at p+4.
                    uint timeStamp = (uint)(block[p + 1] | (block[p + 2] << 8) | (block[p + 3] << 16));
                    double value = BitConverter.ToSingle(block, p + 4);
                    switch (block[p])
                    {
                        case START_MEAS_CODE:
                            CS_PulseReceived(value.ToString("0.000E+0"), timeStamp);
                            break;
                        case START_OVER_CODE:
                            CS_PulseReceived("OVER", timeStamp);
                            break;
                        case START_FREQ_CODE:
                            // A frequency record from the device stops the locally computed rate
                            // in CS_PulseReceived from overwriting the display.
                            FreqFromDevice = true;
                            ShowPulseRate(value);
                            break;
                        case START_RAW_ADC_CODE:
                            if (SensorDataFileCSV != null)
                            {
                                // The row index is the block's first index plus the record's
                                // position, wrapped with the same mask.
                                SensorDataFileCSV.WriteLine(((index + r) & MAX_INDEX_BINARY).ToString() + "," + timeStamp.ToString() + "," + value.ToString("0.000E0") + ",");
                            }
                            break;
                    }
                }
            }
        }

        // Only complete records with known codes belong to a block
        private bool BlockRecordsValid(int size)
        {
            // Stops at the buffer's end as well as at the block size, so it works on a block that
            // is only partly received.
            for (int p = INDICATOR_SIZE_BINARY; p < size && p < ReceivedRawData.Count; p += ONE_MEASURE_PACKAGE_SIZE)
            {
                byte code = ReceivedRawData[p];
                if (code != START_MEAS_CODE && code != START_OVER_CODE && code != START_FREQ_CODE && code != START_RAW_ADC_CODE)
                {
                    return false;
                }
            }
            return true;
        }

        // Lines: "*<energy>" (CS 2) or "*<index> <time uS> <energy>" (CS 3)
        private void ParseAsciiStream()
        {
            int end;
            // Trim removes a trailing carriage return. A line is removed from the buffer before it
            // is parsed, so a bad line cannot stall the loop.
            while ((end = ReceivedRawData.IndexOf((byte)'\n')) >= 0)
            {
                string line = Encoding.ASCII.GetString(ReceivedRawData.GetRange(0, end).ToArray()).Trim();
                ReceivedRawData.RemoveRange(0, end + 1);
                int star = line.IndexOf('*');
                if (star < 0)
                {
                    // Lines without a star, such as other replies, are skipped.
                    continue;
                }
                string[] words = GlobalFunctions.RemoveDoubleSpaces(line.Substring(star + 1)).Split(' ');
                try
                {
                    // In CS 2 the line carries no time, so the local clock is used: Ticks/10 is
                    // microseconds, masked to the time stamp range.
                    uint timeStamp = (uint)(DateTime.Now.Ticks / 10) & MAX_TIME_STAMP;
                    if (currentSensor.CS_Mode == ContinuousSendMode.PYRO_FULL_ASCII)
                    {
                        uint index = Convert.ToUInt32(words[0]);
                        CountMissedPulses(index, MAX_INDEX_ASCII);
                        oldIndex = index;
                        timeStamp = Convert.ToUInt32(words[1]) & MAX_TIME_STAMP;
                    }
                    // The energy is always the last word, whichever mode sent it.
                    CS_PulseReceived(words[words.Length - 1], timeStamp);
                }
                catch { }
            }
        }

        private void CountMissedPulses(uint index, uint maxIndex)
        {
            if (!FirstBlockFlag)
            {
                // The masked difference also handles wrap-around. Indices 10 then 13 count 2
                // missed; with a 16-bit mask, 65535 then 1 counts 1.
                MissedPulses += (index - oldIndex - 1) & maxIndex;
            }
            FirstBlockFlag = false;
        }

        private void CS_PulseReceived(string value, uint timeStamp)
        {
            // The mask keeps the difference correct across a time stamp wrap. Stamps 1000 then
            // 3000 give 2000 µs.
            dTime_uS = (timeStamp - oldTS) & MAX_TIME_STAMP;
            oldTS = timeStamp;
            dTimeFreqCalc += dTime_uS;
            dPulsesFreqCalc++;
            // Rate is pulses over elapsed time once at least one second has accumulated. For
            // example, 10 pulses in 1,000,000 µs give 10 Hz.
            if (!FreqFromDevice && dTimeFreqCalc >= 1000000)
            {
                ShowPulseRate(dPulsesFreqCalc * 1.0e6 / dTimeFreqCalc);
                dTimeFreqCalc = 0;
                dPulsesFreqCalc = 0;
            }
            AdditionalData1.Text = "Trig";
            // Only the binary-calc mode writes a per-pulse CSV row. The raw ADC mode writes its
            // own rows in ParseBinaryStream.
            if (currentSensor.CS_Mode == ContinuousSendMode.PYRO_BINARY_CALC && SensorDataFileCSV != null)
            {
                SensorDataFileCSV.WriteLine(timeStamp.ToString() + "," + value + "," + GlobalFunctions.CurrentUnitsSuffix(currentSensor.CurrentUnit));
            }
            PrepareAndPrintData("*" + value, (int)dTime_uS, true);
        }

        private void ShowPulseRate(double rate)
        {
            freq = rate;
            AdditionalData3.Visible = Enabled;
            AdditionalData3.Text = GlobalFunctions.EngineeringFormat(freq, 0) + "Hz";
        }

        private void BLACK_HOLE_button_Click(object sender, EventArgs e)
        {
            // Black-hole mode makes the tick discard all received data while still counting bytes.
            BH_ON = !BH_ON;
            BLACK_HOLE_button.Text = BH_ON ? "B H on" : "B H";
        }
    }
}
