/*
 * Runs a device firmware upgrade as a state machine paced by a Windows Forms timer. Each call to
 * FirmwarUpgradeStateMachine runs one step for UpgradeState, picks the next state and the timer
 * interval, and starts the timer again; the timer's tick then calls the method once more, until
 * IDLE leaves the timer stopped. The steps check for a new firmware file, put the device into boot
 * mode, and turn the file into a list of flash-write command strings. They then erase and verify
 * flash, send the commands, jump to the new application, reconnect and check the running mode. All
 * device I/O goes through the shared SensorWindow, and IDLE resets the counters and closes that
 * window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Threading;
using System.IO;

namespace SelsaRa
{
    /// <summary>
    /// One instance handles one upgrade; the counters and the command list are fields because they
    /// must last from one timer tick to the next.
    /// </summary>
    class FirmwarUpgradeClass
    {
        /// <summary>
        /// Chooses the command encoding in FirmwarUpgradeStateMachine: Binary128 sends raw bytes
        /// after "WX", while ASCII, Binary64 and None all get the same 8-word hex "WF" settings.
        /// </summary>
        public enum UpgradeMethod
        {
            None,
            Binary128,
            Binary64,
            ASCII
        };
        /// <summary>
        /// One value per upgrade step; each step sets the next, failures lead to IDLE, and IDLE is
        /// the only state that leaves the timer stopped.
        /// </summary>
        public enum FirmwarUpgradeState
        {
            IDLE,
            CHECK_IF_NEED_UPGRADE,
            START,
            START_BOOT,
            OPEN_FIRMWARE_FILE,
            ERASE_FLASH,
            CHECK_ERASE,
            WRITE_FLASH,
            JUMP_TO_APPLICATION,
            DO_RECONNECT,
            CHECK_NEW_VERSION
        };

        SensorWindow sensorWindow;
        /// <summary>
        /// Replaced by the constructor argument.
        /// </summary>
        UpgradeMethod UpMethod = UpgradeMethod.ASCII;
        /// <summary>
        /// Filled by CheckNewFirmwareFile in CHECK_IF_NEED_UPGRADE and opened under the Firmware
        /// folder in OPEN_FIRMWARE_FILE.
        /// </summary>
        String FileName = "";

        /// <summary>
        /// Banner form created in OPEN_FIRMWARE_FILE; it is null until then, which is why IDLE
        /// checks it before closing.
        /// </summary>
        System.Windows.Forms.Form ProgressBarMy;
        System.Windows.Forms.Label OnLneMessages;
        /// <summary>
        /// Its interval is the delay before the next step; the Tick handler is detached at the
        /// start of every step and attached again at the end.
        /// </summary>
        System.Windows.Forms.Timer TimerForFirmwarUpgradeSM = new System.Windows.Forms.Timer();
        /// <summary>
        /// Public so a caller can choose where to begin; starting here skips CHECK_IF_NEED_UPGRADE,
        /// the step that fills FileName.
        /// </summary>
        public FirmwarUpgradeState UpgradeState = FirmwarUpgradeState.START;

        /// <summary>
        /// Filled once in OPEN_FIRMWARE_FILE with one command per block of the file, in file order;
        /// a command whose first two chars are NUL marks an all-0xFFFF block to skip.
        /// </summary>
        List<String> CommandsStringsListForUpgrade = new List<String>();
        /// <summary>
        /// Index of the next command to send; it also gives that command's flash address.
        /// </summary>
        int CommandCounter = 0;
        /// <summary>
        /// Counts WRITE_FLASH passes for the percentage shown, so skipped empty commands do not
        /// advance it.
        /// </summary>
        int CommandCounterForProgressBar = 0;
        /// <summary>
        /// Set while empty commands are skipped, so that an FA address command is sent before the
        /// next real write.
        /// </summary>
        Boolean NeedMemorySkip = false;
        /// <summary>
        /// Retry counter shared by START_BOOT, CHECK_ERASE, DO_RECONNECT and CHECK_NEW_VERSION;
        /// each state that starts a new wait resets it.
        /// </summary>
        int counter_tries = 0;
        /// <summary>
        /// Number of all-0xFFFF commands, subtracted from the total when progress is worked out.
        /// </summary>
        int counter_empty_commands = 0;
        /// <summary>
        /// 40960 is 0xA000; START_BOOT replaces it by device class and, except for WFM, by the
        /// device's AA reply.
        /// </summary>
        int FlashStartAddress = 40960;

        /// <summary>
        /// Stops the sensor window's measurements; nothing is sent to the device until
        /// FirmwarUpgradeStateMachine is first called.
        /// </summary>
        public FirmwarUpgradeClass(SensorWindow SWT, UpgradeMethod up)
        {
            sensorWindow = SWT;
            sensorWindow.StopMeasurementFunc();
            UpMethod = up;
        }

        /// <summary>
        /// Every step started by the timer passes true, so only a direct first call can pass false.
        /// </summary>
        private void TimerForFirmwarUpgradeSMEvent(object sender, EventArgs e)
        {
            FirmwarUpgradeStateMachine(true);
        }

        /// <summary>
        /// Shows a small form with no control box, a third of the way into the sensor window,
        /// holding one label for progress text; the 1x1 size with AutoSize lets the form grow to
        /// fit the label.
        /// </summary>
        private void CreateFormForFirmwarUpgradeMessagesBanner()
        {
            ProgressBarMy = new Form();
            ProgressBarMy.StartPosition = FormStartPosition.Manual;      //User assign the form position
            ProgressBarMy.Location = new System.Drawing.Point(sensorWindow.Location.X + sensorWindow.Size.Width/3, sensorWindow.Location.Y + sensorWindow.Size.Height/3);
            ProgressBarMy.Size = new System.Drawing.Size(1, 1);
            ProgressBarMy.AutoSize = true;
            ProgressBarMy.ControlBox = false;
            ProgressBarMy.Show();

            OnLneMessages = new Label();
            OnLneMessages.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            ProgressBarMy.Controls.Add(OnLneMessages);
            OnLneMessages.Text = "";
            OnLneMessages.Font = new System.Drawing.Font("Microsoft Sans Serif", 14);
            OnLneMessages.Location = new System.Drawing.Point(1, 1);
            OnLneMessages.AutoSize = true;
            OnLneMessages.Show();
        }

        /// <summary>
        /// Runs one step for the current UpgradeState and schedules the next one. The command sizes
        /// are worked out again on every call from UpMethod. Except for the early return in IDLE,
        /// every path ends by attaching the tick handler again and starting the timer, so the
        /// method keeps being called through the timer. EnMsgNeedUpgrade is only passed on to
        /// CheckNewFirmwareFile.
        /// </summary>
        public void FirmwarUpgradeStateMachine(Boolean EnMsgNeedUpgrade)
        {
            int CommandStringLength;
            string PrefixOfCommand;
            bool BinMethod=false;


            // CommandStringLength counts 16-bit words per command: either 8 words, each sent as 4
            // hex digits after "WF", or 64 words, each sent as two raw chars after "WX".
            switch (UpMethod)
            {
                case UpgradeMethod.ASCII:
                    CommandStringLength = 8;
                    PrefixOfCommand = "WF";
                    BinMethod = false;
                    break;
                case UpgradeMethod.Binary128:
                    CommandStringLength = 64;
                    PrefixOfCommand = "WX";
                    BinMethod = true;
                    break;
                case UpgradeMethod.Binary64:
                default:
                    CommandStringLength = 8;
                    PrefixOfCommand = "WF";
                    BinMethod = false;
                    break;
            }

            String MsgToUser = "Don't try to close application or turn off device \n until end of firmware upgrade!!!\n ";

            // Stopped first so that no tick can run this method again while a step is still
            // working, for example while a MessageBox is pumping messages.
            TimerForFirmwarUpgradeSM.Tick -= new System.EventHandler(TimerForFirmwarUpgradeSMEvent);
            TimerForFirmwarUpgradeSM.Stop();
            switch (UpgradeState)
            {
                case FirmwarUpgradeState.IDLE:
                    {
                        // Final state: closes the banner, clears the counters, marks the sensor
                        // window for restart, then enables and closes it; returning here skips the
                        // timer restart and so ends the state machine.
                        if (ProgressBarMy != null)
                        {
                            ProgressBarMy.Close();
                        }
                        NeedMemorySkip = false;
                        CommandCounter = 0;
                        CommandCounterForProgressBar = 0;
                        counter_tries = 0;
                        counter_empty_commands = 0;
                        sensorWindow.NeedRestartSensorWindows = true;
                        sensorWindow.deviceSt = SensorWindow.DeviceState.IDLE;
                        sensorWindow.Enabled = true;          // a disabled window does not close under Mono
                        sensorWindow.Close();
                        return;                     //Exit the function.
                    }
                case FirmwarUpgradeState.CHECK_IF_NEED_UPGRADE:
                    {
                        // When a new firmware file is found, FileName is filled and the device is
                        // marked as upgrading; otherwise the next tick goes straight to IDLE.
                        if (sensorWindow.CheckNewFirmwareFile(out FileName, EnMsgNeedUpgrade))
                        {
                            TimerForFirmwarUpgradeSM.Interval = 100;
                            UpgradeState = FirmwarUpgradeState.START;
                            sensorWindow.deviceSt = SensorWindow.DeviceState.FirmwareUpgrade;
                        }
                        else
                        {
                            UpgradeState = FirmwarUpgradeState.IDLE;
                        }
                    }
                    break;
                case FirmwarUpgradeState.START:
                    {
                        // The sensor window stays disabled until IDLE enables it again, which
                        // blocks user input while the upgrade runs.
                        sensorWindow.Enabled = false;
                        if (sensorWindow.CheckLinkConnectionStatus())
                        {
                            // Once StartDownloadMode succeeds, START_BOOT polls every 200 ms for
                            // the device to return in boot mode.
                            if (sensorWindow.StartDownloadMode())
                            {
                                TimerForFirmwarUpgradeSM.Interval = 200;
                                UpgradeState = FirmwarUpgradeState.START_BOOT;
                                counter_tries = 0;
                            }
                            else
                            {
                                UpgradeState = FirmwarUpgradeState.IDLE;
                            }
                        }
                        else
                        {
                            MessageBox.Show("Lost connection!", sensorWindow.DeviceInterfaceAddress);
                            UpgradeState = FirmwarUpgradeState.IDLE;
                        }
                    }
                    break;
                case FirmwarUpgradeState.START_BOOT:
                    {
                        // Up to 200 polls at 200 ms, roughly 40 seconds plus call time; while the
                        // interface is absent or the link is down, the state stays START_BOOT.
                        counter_tries++;
                        if (counter_tries > 200)
                        {
                            MessageBox.Show("Boot mode failed", sensorWindow.DeviceInterfaceAddress, MessageBoxButtons.OK, MessageBoxIcon.Error);
                            TimerForFirmwarUpgradeSM.Interval = 1;
                            UpgradeState = FirmwarUpgradeState.IDLE;
                            counter_tries = 0;
                        }
                        else if (!sensorWindow.CheckIfInterfacePresent())
                        {
                            UpgradeState = FirmwarUpgradeClass.FirmwarUpgradeState.START_BOOT;
                        }
                        else
                        {
                            // The link is checked again after the connect attempt, and only a live
                            // link moves on to the device class check.
                            bool OK = sensorWindow.CheckLinkConnectionStatus() || sensorWindow.StartConnection(false);                                              
                            if (!sensorWindow.CheckLinkConnectionStatus())
                            {
                                UpgradeState = FirmwarUpgradeClass.FirmwarUpgradeState.START_BOOT;
                            }
                            else
                            {
                                bool GoodBoot = OK ? sensorWindow.CheckClassDevice() : false;         //Check that we are connected to needed device physically.
                                // Both a matching device class and BOOT mode are needed; anything
                                // else abandons the upgrade.
                                if (GoodBoot && sensorWindow.DeviceMode == MainWindow.DeviceMode.BOOT)
                                {
                                    TimerForFirmwarUpgradeSM.Interval = 1;
                                    UpgradeState = FirmwarUpgradeState.OPEN_FIRMWARE_FILE;
                                    try
                                    {
                                        // Start address by device class; a class not listed keeps
                                        // the current value.
                                        switch (sensorWindow.DeviceClass)
                                        {
                                            case MainWindow.DeviceClass.UAE:
                                                FlashStartAddress = 0x6000;
                                                break;
                                            case MainWindow.DeviceClass.WFA:
                                                FlashStartAddress = 0xA000;
                                                break;
                                            case MainWindow.DeviceClass.WFM:
                                                FlashStartAddress = 0x5000;
                                                break;
                                            case MainWindow.DeviceClass.EA1:
                                                FlashStartAddress = 0xA000;
                                                break;
                                        }
                                        if (sensorWindow.DeviceClass != MainWindow.DeviceClass.WFM)
                                        {
                                            // Except for WFM, the device reports its own start
                                            // address: spaces, CR and LF are removed, the first
                                            // char is dropped and the rest is parsed as hex, so a
                                            // reply such as "* A000\r\n" gives 0xA000. Any
                                            // exception on the way leaves the class value.
                                            if (sensorWindow.SendCommand("AA", "*", out string ANS))
                                            {
                                                string TmpANS = ANS.Replace(" ", "").Replace("\r", "").Replace("\n", "").Substring(1);
                                                FlashStartAddress = Convert.ToInt32(TmpANS, 16);
                                            }
                                        }
                                    }
                                    catch { }
                                    // Echo stays off while writing and is switched back on in
                                    // JUMP_TO_APPLICATION.
                                    sensorWindow.TelnetEchoEnable(false);
                                }
                                else
                                {
                                    MessageBox.Show("Start Boot Mode failed", sensorWindow.DeviceInterfaceAddress, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                    TimerForFirmwarUpgradeSM.Interval = 1;
                                    UpgradeState = FirmwarUpgradeState.IDLE;
                                }
                            }
                        }
                    }
                    break;
                case FirmwarUpgradeState.OPEN_FIRMWARE_FILE:
                    {
                        // Reads the whole file into memory and converts it to the command list in
                        // this one step, then moves on to ERASE_FLASH.
                        CreateFormForFirmwarUpgradeMessagesBanner();
                        OnLneMessages.Text = MsgToUser + "\nOpening Bin File ...";                        
                        BinaryReader reader;
                        try
                        {
                            // An open failure sets IDLE and breaks out of this case, so the reader
                            // is never used unopened.
                            reader= new BinaryReader(File.Open("Firmware/" + FileName, FileMode.Open, FileAccess.Read));
                        }
                        catch
                        {
                            MessageBox.Show("Problem reading/opening bin file for firmware upgrade.\n Check Firmware directory", sensorWindow.DeviceInterfaceAddress);
                            UpgradeState = FirmwarUpgradeState.IDLE;
                            break;
                        }
                        long file_length = reader.BaseStream.Length;
                        byte[] FileBuffer = new byte[file_length];

                        // Worked sizes: ASCII has 8 words, 32 hex chars, 16 file bytes and a
                        // 4-char checksum, so 2+32+4 = 38 chars per command; Binary128 has 64
                        // words, 128 chars, 128 file bytes and a 2-char checksum, so 2+128+2 = 132
                        // chars.
                        int BinMethodRatio = BinMethod ? 2 : 4;

                        //Number of swords in command.
                        int InSwordsSizeOfCommand = CommandStringLength * BinMethodRatio;

                        //Number of bytes in command.
                        int InBinSizeOfCommand = InSwordsSizeOfCommand / (BinMethod ? 1 : 2);

                        int ChecksumSize = BinMethod ? 2 : 4;

                        //Total number of bytes in command (including prefix and checksum)

                        int TotalInBinSizeOfCommand = PrefixOfCommand.Length + InSwordsSizeOfCommand + ChecksumSize;

                        for (int i = 0; i < file_length; i++)
                        {
                            FileBuffer[i] = reader.ReadByte();
                        }
                        reader.Close();

                        //Convert binary file to list of strings commands.
                        long ResidualFrameBytesNum = 0;
                        // A trailing partial block becomes one more command; ResidualFrameBytesNum
                        // counts its whole 16-bit words, so a 100-byte ASCII file gives 6 full
                        // commands plus a 7th holding the 2 words in bytes 96 to 99.
                        long NumberOfIterationsInLoop = file_length / InBinSizeOfCommand;

                        if (file_length > NumberOfIterationsInLoop * InBinSizeOfCommand)
                        {
                            ResidualFrameBytesNum = (file_length - NumberOfIterationsInLoop * InBinSizeOfCommand) / 2;
                            NumberOfIterationsInLoop++;
                        }

                        int i1 = 0;                                                         //current write count
                        char[] WriteToFlashBuffer = new char[TotalInBinSizeOfCommand];
                        while (i1 < NumberOfIterationsInLoop)
                        {
                            int k = 0;
                            long checksum = 0;
                            int read_index = i1 * InBinSizeOfCommand;
                            WriteToFlashBuffer[k++] = PrefixOfCommand[0];               //Command "WF" or "WX" programming command
                            WriteToFlashBuffer[k++] = PrefixOfCommand[1];
                            byte temp_read = 0;
                            byte temp_read2 = 0;
                            for (int j = 0; j < CommandStringLength; j++)
                            {
                                // Words past the file end in the last command are padded with
                                // 0xFFFF, the same value CHECK_ERASE expects in erased flash.
                                if (i1 == NumberOfIterationsInLoop - 1 && ResidualFrameBytesNum != 0 && j >= ResidualFrameBytesNum)   //Last read - prepare code for empty command.
                                {
                                    temp_read = 255;
                                    temp_read2 = 255;
                                }
                                else
                                {
                                    temp_read = FileBuffer[read_index + j * 2];
                                    temp_read2 = FileBuffer[read_index + (j * 2 + 1)];
                                }

                                // Words are read little-endian, with the second byte as the high
                                // byte: bytes 0x34 0x12 give 0x1234, sent as "1234" in ASCII or as
                                // chars 0x12 then 0x34 in binary.
                                int TempCalcForChecksum = (temp_read2 << 8) + temp_read;
                                if (BinMethod)
                                {
                                    WriteToFlashBuffer[k++] = (char)temp_read2;
                                    WriteToFlashBuffer[k++] = (char)temp_read;
                                }
                                else
                                {
                                    string TempStr1 = TempCalcForChecksum.ToString("X4");
                                    WriteToFlashBuffer[k++] = TempStr1[0];
                                    WriteToFlashBuffer[k++] = TempStr1[1];
                                    WriteToFlashBuffer[k++] = TempStr1[2];
                                    WriteToFlashBuffer[k++] = TempStr1[3];
                                }
                                checksum += TempCalcForChecksum;
                            }

                            //Find empt commands to skip. All file is empty on some sector and we give command with 0 as indication of OVERWRITE.
                            if (checksum == (0xFFFF * CommandStringLength))
                            {
                                // Each word is at most 0xFFFF, so the sum reaches 0xFFFF times the
                                // word count only when every word is 0xFFFF; such a block is
                                // counted and its prefix is replaced by two NUL chars for
                                // WRITE_FLASH to skip.
                                counter_empty_commands++;
                                WriteToFlashBuffer[0] = (char)0;
                                WriteToFlashBuffer[1] = (char)0;
                            }

                            // Only the low 16 bits of the word sum are sent, high byte first:
                            // ASCII words 0x1234 and 0xF000 sum to 0x10234 and give "0234".
                            long temp_calc = checksum & 0xFFFF;
                            if (BinMethod)
                            {
                                WriteToFlashBuffer[k++] = (char)((temp_calc >> 8) & 0xFF);
                                WriteToFlashBuffer[k++] = (char)(temp_calc & 0xFF);
                            }
                            else
                            { 
                                string TempStr1=temp_calc.ToString("X4");
                                WriteToFlashBuffer[k++] = TempStr1[0];
                                WriteToFlashBuffer[k++] = TempStr1[1];
                                WriteToFlashBuffer[k++] = TempStr1[2];
                                WriteToFlashBuffer[k++] = TempStr1[3];
                            }
                            i1++;
                            // The string constructor copies the reused buffer, so the next
                            // iteration can overwrite the buffer safely for the list.
                            string TempString=new string(WriteToFlashBuffer);
                            CommandsStringsListForUpgrade.Add(TempString);
                        }

                        TimerForFirmwarUpgradeSM.Interval = 1;
                        UpgradeState = FirmwarUpgradeState.ERASE_FLASH;
                    }
                    break;
                case FirmwarUpgradeState.ERASE_FLASH:
                    {                        
                        // The erase answer is not checked here; CHECK_ERASE checks the result by
                        // reading flash after a 5-second wait.
                        Cursor.Current = Cursors.WaitCursor;
                        OnLneMessages.Text = MsgToUser + "\nErasing old application ...";
                        string CommandToSend = sensorWindow.DeviceClass == MainWindow.DeviceClass.WFM? "ES 777":"ES";
                        sensorWindow.SendCommandLongWait(CommandToSend, "*", out string ANS);

                        TimerForFirmwarUpgradeSM.Interval = 5000;
                        UpgradeState = FirmwarUpgradeState.CHECK_ERASE;
                        counter_tries = 0;
                    }
                    break;
                case FirmwarUpgradeState.CHECK_ERASE:
                    {
                        // Expected reply when 8 units are read at the start address after an
                        // erase; the pattern depends on the device class, and classes not listed
                        // use the 32-bit pattern.
                        string ExpectedCommandAns = "* FFFFFFFF FFFFFFFF FFFFFFFF FFFFFFFF FFFFFFFF FFFFFFFF FFFFFFFF FFFFFFFF";
                        switch (sensorWindow.DeviceClass)
                        {
                            case MainWindow.DeviceClass.UAE:
                                ExpectedCommandAns = "* FFFF FFFF FFFF FFFF FFFF FFFF FFFF FFFF";
                                break;
                            case MainWindow.DeviceClass.WFA:
                                ExpectedCommandAns = "* FFFF FFFF FFFF FFFF FFFF FFFF FFFF FFFF";
                                break;
                            case MainWindow.DeviceClass.WFM:
                                ExpectedCommandAns = "*5000 ffff ffff ffff ffff ffff ffff ffff ffff";
                                break;
                            case MainWindow.DeviceClass.EA1:
                                ExpectedCommandAns = "* FFFFFFFF FFFFFFFF FFFFFFFF FFFFFFFF FFFFFFFF FFFFFFFF FFFFFFFF FFFFFFFF";
                                break;
                        }

                        string CompareToFlashAdrStr = FlashStartAddress.ToString("X");
                        // The address is written in uppercase hex without padding, so 0xA000 gives
                        // "RF A000 8". On a match, FA is sent with the same address twice and its
                        // reply must start with '*'.
                        if (sensorWindow.SendCommandLongWait("RF " + CompareToFlashAdrStr + " 8", ExpectedCommandAns, out string ANS))
                        {
                            counter_tries = 0;
                            sensorWindow.SendCommand("FA " + CompareToFlashAdrStr + " " + CompareToFlashAdrStr, "*", out string ANS2);
                            if (!ANS2.StartsWith("*"))
                            {
                                MessageBox.Show("Failed to erase flash", sensorWindow.DeviceInterfaceAddress, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                UpgradeState = FirmwarUpgradeState.IDLE;
                                break;
                            }
                            TimerForFirmwarUpgradeSM.Interval = 100;
                            UpgradeState = FirmwarUpgradeState.WRITE_FLASH;
                        }
                        else
                        {
                            // Five checks in all, the later ones 1 second apart; the fifth
                            // mismatch abandons the upgrade.
                            counter_tries++;
                            if (counter_tries < 5)
                            {
                                TimerForFirmwarUpgradeSM.Interval = 1000;
                                UpgradeState = FirmwarUpgradeState.CHECK_ERASE;                                
                            }
                            else
                            {
                                MessageBox.Show("Failed to erase flash", sensorWindow.DeviceInterfaceAddress, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                UpgradeState = FirmwarUpgradeState.IDLE;
                                counter_tries = 0;
                                break;
                            }                            
                        }
                    }
                    break;
                case FirmwarUpgradeState.WRITE_FLASH:
                    {
                        // Each pass sends at most one command. Without the turbo check box the
                        // loop ends after each pass and the timer runs the next one 1 ms later;
                        // with it, passes continue here until every command is sent or a write
                        // fails.
                        while (UpgradeState == FirmwarUpgradeState.WRITE_FLASH)
                        {
                            CommandCounterForProgressBar++;
                            int FlashAddressPointer = FlashStartAddress;
                            double NumberOfCommands = CommandsStringsListForUpgrade.Count - counter_empty_commands;
                            // Progress counts only non-empty commands: with 100 commands of which
                            // 10 are empty, the 45th pass shows 50%.
                            double WriteFlashPercentage = CommandCounterForProgressBar / NumberOfCommands;
                            OnLneMessages.Text = MsgToUser + "\nProgramming ...\n" + (100.0 * WriteFlashPercentage).ToString("0") + "%";

                            //Empty command ignore --> Do mem skip
                            while (CommandsStringsListForUpgrade[CommandCounter][0] == 0 && CommandsStringsListForUpgrade[CommandCounter][1] == 0)
                            {
                                // Runs of empty commands are stepped over without sending, and the
                                // skip stops at the end of the list so that no index past it is
                                // read.
                                NeedMemorySkip = true;
                                CommandCounter++;
                                if (CommandCounter == CommandsStringsListForUpgrade.Count)
                                {
                                    break;
                                }
                            }

                            if (CommandCounter < CommandsStringsListForUpgrade.Count)
                            {
                                // Each command covers CommandStringLength words of 2 bytes: in
                                // ASCII mode, command 3 from 0xA000 starts at 0xA000 + 3*16 =
                                // 0xA030.
                                FlashAddressPointer = FlashStartAddress + (CommandStringLength * CommandCounter) * 2;
                                if (NeedMemorySkip)
                                {
                                    NeedMemorySkip = false;

                                    //When sending empty commands in upgrade process we lose connection. It is like empty commands receive as reset.
                                    //Here we do "dummy" command to same memory address. It seem buffer is cleared and we not lose connection.
                                    string CompareToFlashAdrStr = FlashAddressPointer.ToString("X");
                                    sensorWindow.SendCommand("FA " + CompareToFlashAdrStr + " " + CompareToFlashAdrStr, "*", out string ANS);
                                    // If the FA reply does not start with '*', the state is set to
                                    // IDLE and the break leaves the write loop.
                                    if (!ANS.StartsWith("*"))
                                    {
                                        MessageBox.Show("Failed jump to programming address", sensorWindow.DeviceInterfaceAddress, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                        UpgradeState = FirmwarUpgradeState.IDLE;
                                        break;
                                    }
                                }

                                // A failed send sets IDLE and breaks out of the write loop before
                                // the index moves on.
                                if (!sensorWindow.SendCommand(CommandsStringsListForUpgrade[CommandCounter], "*", out string ANS2))
                                {
                                    UpgradeState = FirmwarUpgradeState.IDLE;
                                    MessageBox.Show("Failed flash write -> Adr: 0x" + FlashAddressPointer.ToString("X") + "(Reply : " + ANS2, sensorWindow.DeviceInterfaceAddress, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                    break;
                                }
                                CommandCounter++;
                            }
                            // Once the index reaches the end of the list, the next step starts the
                            // application.
                            UpgradeState = CommandCounter >= CommandsStringsListForUpgrade.Count ? FirmwarUpgradeState.JUMP_TO_APPLICATION : FirmwarUpgradeState.WRITE_FLASH;
                            TimerForFirmwarUpgradeSM.Interval = 1;
                            if (!sensorWindow.TurboUpgradeCheckBox.Checked)       //fastest write keeps looping without timer.
                            {
                                break;
                            }
                        }
                    }
                    break;
                case FirmwarUpgradeState.JUMP_TO_APPLICATION:
                    {
                        OnLneMessages.Text = MsgToUser + "\nStart application ...";
                        sensorWindow.TelnetEchoEnable(true);
                        // EA1 and any class not listed use "JA"; UAE, WFA and WFM use "RS 8".
                        String JumpAppCommand = "JA";
                        switch (sensorWindow.DeviceClass)
                        {
                            case MainWindow.DeviceClass.EA1:
                                JumpAppCommand = "JA";
                                break;
                            case MainWindow.DeviceClass.UAE:
                                JumpAppCommand = "RS 8";
                                break;
                            case MainWindow.DeviceClass.WFA:
                                JumpAppCommand = "RS 8";
                                break;
                            case MainWindow.DeviceClass.WFM:
                                JumpAppCommand = "RS 8";
                                break;
                        }
                        if (!sensorWindow.SendCommand(JumpAppCommand, "*"))
                        {
                            UpgradeState = FirmwarUpgradeState.IDLE;
                            MessageBox.Show("Start application problem", sensorWindow.DeviceInterfaceAddress, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                        else
                        {
                            // After the start command succeeds, the link is closed and reopened in
                            // DO_RECONNECT 3 seconds later.
                            sensorWindow.SensorDisconnect(false);
                            TimerForFirmwarUpgradeSM.Interval = 3000;
                            UpgradeState = FirmwarUpgradeState.DO_RECONNECT;
                            counter_tries = 0;
                        }
                    }
                    break;
                case FirmwarUpgradeState.DO_RECONNECT:
                    {
                        // Closes the banner on every reconnect pass.
                        ProgressBarMy.Close();
                        // StartConnection is called on every pass, even after 10 retries. Up to 10
                        // failures retry every 500 ms; after that the machine moves on if the link
                        // is up and gives up otherwise. A successful connect goes straight to
                        // CHECK_NEW_VERSION.
                        if (sensorWindow.StartConnection(false) == false && counter_tries < 10)
                        {
                            counter_tries++;
                            TimerForFirmwarUpgradeSM.Interval = 500;
                            UpgradeState = FirmwarUpgradeState.DO_RECONNECT;
                        }
                        else if (counter_tries >= 10 && !sensorWindow.CheckLinkConnectionStatus())
                        {
                            TimerForFirmwarUpgradeSM.Interval = 1;
                            UpgradeState = FirmwarUpgradeState.IDLE;
                            MessageBox.Show("Reconnection problem", sensorWindow.DeviceInterfaceAddress, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                        else
                        {
                            TimerForFirmwarUpgradeSM.Interval = 100;
                            UpgradeState = FirmwarUpgradeState.CHECK_NEW_VERSION;
                            counter_tries = 0;
                        }
                    }
                    break;
                case FirmwarUpgradeState.CHECK_NEW_VERSION:
                    {
                        // Polls CheckConnection_HP up to 10 more times, once per second. After
                        // that it reports success only if the class check passes and the device is
                        // in APPLICATION mode; either way the next state is IDLE.
                        if (!sensorWindow.CheckConnection_HP() && counter_tries < 10)
                        {
                            counter_tries++;
                            TimerForFirmwarUpgradeSM.Interval = 1000;
                            UpgradeState = FirmwarUpgradeState.CHECK_NEW_VERSION;
                        }
                        else
                        {
                            String message1 = "Application failed to start! Please power down and restart device.";
                            if (sensorWindow.CheckClassDevice())
                            {
                                if (sensorWindow.DeviceMode == MainWindow.DeviceMode.APPLICATION)
                                {
                                    message1 = "Upgrade Done!";
                                }
                            }

                            MessageBox.Show(message1, sensorWindow.DeviceInterfaceAddress, MessageBoxButtons.OK, MessageBoxIcon.Information);
                            TimerForFirmwarUpgradeSM.Interval = 1;
                            UpgradeState = FirmwarUpgradeState.IDLE;
                        }

                    }
                    break;
                default:
                    break;
            }
            // Removing the handler before adding it keeps exactly one handler attached, however
            // many steps have run.
            TimerForFirmwarUpgradeSM.Tick -= new System.EventHandler(TimerForFirmwarUpgradeSMEvent);
            TimerForFirmwarUpgradeSM.Tick += new System.EventHandler(TimerForFirmwarUpgradeSMEvent);
            TimerForFirmwarUpgradeSM.Start();
        }
    }
}
