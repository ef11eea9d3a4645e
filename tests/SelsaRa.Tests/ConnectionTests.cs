/*
 * Each test here drives the SelsaRa windows against the meter simulator over loopback. A
 * TestSupport instance is made for the test and disposed at its end. Tests start simulators
 * through it, open a SensorWindow with Open, and read back the dialog texts it collects.
 * Assertions check both sides: what the window shows, and what the simulator recorded as received.
 * Setting DialogAnswer lets a test act on a dialog while it is up, either by changing simulator
 * state or by filling in the dialog's own controls.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace SelsaRa.Tests
{
    public class ConnectionTests
    {
        [Fact]
        public void ConnectReadsDeviceAndHead()
        {
            using (TestSupport t = new TestSupport())
            {
                var sim = t.StartSimulator("EA", "TH");
                SensorWindow sw = t.Open(sim);
                Assert.Contains("S/N:123456", sw.Text);
                Assert.Contains("F/W:1.05", sw.Text);
                Assert.Contains("30A-P (S/N: 654321)", sw.Text);
                Assert.Equal(SensorWindow.SensorType.TH, sw.currentSensor.Type);
                // AUTO sits at index 0, so the device's own ranges start at combo index 1.
                Assert.Equal(new[] { "AUTO", "30.0W", "3.00W", "300mW" }, TestSupport.Find<ComboBox>(sw, "RangeChoice").Items.Cast<string>());
                Assert.Equal("10600", TestSupport.Find<ComboBox>(sw, "WavelengthsChoiceComboBox").Text);
                Assert.Equal(new[] { "OUT", "INS" }, TestSupport.Find<ComboBox>(sw, "ChoiceFilterComboBox").Items.Cast<string>());

                // A range index the window cannot show makes the first attempt raise "Read Ranges
                // Error!". The dialog answer puts the simulator back on range 0, so the retry
                // connects. The retried window must then hold exactly one SendCommButton.
                var again = t.StartSimulator("EA", "TH");
                again.RangeIndex = 99;                          // a range reply the window cannot show fails the first attempt
                t.DialogAnswer = error => again.RangeIndex = 0;
                SensorWindow retried = t.Open(again);
                Assert.Contains(t.DialogTexts, d => d.Contains("Read Ranges Error!"));
                Assert.Single(retried.Controls.Find("SendCommButton", true));

                // In de-DE the period is a group separator, so a culture-following parse would
                // read "1.05" as 105; the expected 1.05 shows the version is parsed independently
                // of culture. The finally block restores the thread culture so later code on this
                // thread is unaffected.
                CultureInfo culture = Thread.CurrentThread.CurrentCulture;
                Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                try
                {
                    Assert.Equal(1.05, t.Open(t.StartSimulator("EA", "TH")).DeviceVersion);
                }
                finally
                {
                    Thread.CurrentThread.CurrentCulture = culture;
                }
            }
        }

        [Fact]
        public void PowerReadingShowsStatisticsAndLogsRowsFromTheFirstReading()
        {
            using (TestSupport t = new TestSupport())
            {
                var sim = t.StartSimulator("EA", "TH");
                sim.LaserPower = 1.5;
                SensorWindow sw = t.Open(sim);
                Label average = TestSupport.Find<Label>(sw, "AveragePrintLabel");
                Assert.True(TestSupport.Pump(() => average.Text.EndsWith("W"), 5000));
                Assert.InRange(double.Parse(average.Text.TrimEnd('W')), 1.49, 1.51);
                Assert.EndsWith("W", TestSupport.Find<Label>(sw, "STDevPrintLabel").Text);
                sw.Close();
                TestSupport.Pump(100);
                // The log file name is built from the address with dots turned into underscores.
                // Closing the window and pumping 100 ms comes first so the file is written before
                // it is read. Lines[2] is the first data row, and its time must fall within the
                // first second.
                string[] lines = File.ReadAllLines(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "SelsaRa", "ADR_127_0_0_1.csv"));
                Assert.Equal("Time(s),Value,Unit", lines[1]);
                string[] first = lines[2].Split(',');
                Assert.InRange(double.Parse(first[0]), 0, 1);
                Assert.InRange(double.Parse(first[1]), 1.4, 1.6);
                Assert.Equal("W", first[2]);

                // Slot 1 is left at zero. The expected average of 3 equals (2+4)/2, with minimum
                // 2, so the zero is skipped. Had it been counted, the average would be (2+0+4)/3 =
                // 2 and the minimum 0.
                double[] samples = new double[40000];
                samples[0] = 2;
                samples[2] = 4;                                 // an empty slot between two readings
                GlobalFunctions.StatisticStruct stat = GlobalFunctions.StatisticCalculation(samples, 1000, 2, 3);
                Assert.Equal(new[] { 3.0, 2.0, 4.0 }, new[] { stat.Average, stat.Minimum, stat.Maximum });
            }
        }

        [Fact]
        public void SettingChangesReachTheDevice()
        {
            using (TestSupport t = new TestSupport())
            {
                var sim = t.StartSimulator("EA", "TH");
                SensorWindow sw = t.Open(sim);
                // Combo index 2 is "3.00W", the device's range 1, because AUTO shifts every range
                // by one.
                TestSupport.Find<ComboBox>(sw, "RangeChoice").SelectedIndex = 2;
                Assert.Equal(1, sim.RangeIndex);
                // Combo index 1 maps to device slot 2, since slots are numbered from 1.
                TestSupport.Find<ComboBox>(sw, "WavelengthsChoiceComboBox").SelectedIndex = 1;
                Assert.Equal(2, sim.WavelengthSlot);
                // Index 1 ("INS") reaches the device as filter position 2, the same shift by one.
                TestSupport.Find<ComboBox>(sw, "ChoiceFilterComboBox").SelectedIndex = 1;
                Assert.Equal(2, sim.FilterPosition);
                // The button must send "HC S" once and confirm with a "Saved" dialog.
                TestSupport.Click(sw, "SaveStartUpButton");
                Assert.Equal(1, TestSupport.Sent(sim, "HC S"));
                Assert.Contains(t.DialogTexts, d => d.Contains("Saved"));
            }
        }

        [Fact]
        public void CommandBoxShowsTheReply()
        {
            using (TestSupport t = new TestSupport())
            {
                var sim = t.StartSimulator("EA", "TH");
                SensorWindow sw = t.Open(sim);
                TestSupport.Find<TextBox>(sw, "CommandStringTextBox").Text = "VE";
                // The count is taken after the window opened, so only the two button clicks add to
                // it.
                int before = TestSupport.Sent(sim, "VE");
                TestSupport.Click(sw, "SendCommButton");
                Assert.Contains("*EA 1.05", TestSupport.Find<Label>(sw, "CommandReply").Text);
                TestSupport.Click(sw, "SendCommButton");
                Assert.Equal(before + 2, TestSupport.Sent(sim, "VE"));
            }
        }

        [Fact]
        public void MainWindowConnectsAndOpensNoneForBadAddresses()
        {
            using (TestSupport t = new TestSupport())
            {
                MainWindow mw = new MainWindow();
                mw.Show();
                ComboBox address = TestSupport.Find<ComboBox>(mw, "AddressComboBox");
                address.Text = "127.0.0.1";
                TestSupport.Click(mw, "ConnectButton");
                address.Text = "COM99";
                TestSupport.Click(mw, "ConnectButton");
                Assert.Empty(Application.OpenForms.OfType<SensorWindow>());
                Assert.Contains(t.DialogTexts, d => d.Contains("Telnet Connection Failed"));

                // The refuser replies "?UC\r\n", exactly the 5 bytes written, to every line it
                // reads. A device that accepts the link but refuses commands must still open no
                // window and must give a "not responding" dialog.
                TcpListener refuser = new TcpListener(IPAddress.Loopback, 23);  // answers every command with a refusal
                refuser.Start();
                // Once Stop runs, AcceptTcpClient throws and the empty catch ends the loop.
                // IsBackground keeps the thread from holding the process open.
                new Thread(() =>
                {
                    try
                    {
                        while (true)
                            using (TcpClient c = refuser.AcceptTcpClient())
                            using (StreamReader r = new StreamReader(c.GetStream(), Encoding.ASCII))
                                while (r.ReadLine() != null) c.GetStream().Write(Encoding.ASCII.GetBytes("?UC\r\n"), 0, 5);
                    }
                    catch { }
                }) { IsBackground = true }.Start();
                address.Text = "127.0.0.1";
                TestSupport.Click(mw, "ConnectButton");
                refuser.Stop();
                Assert.Empty(Application.OpenForms.OfType<SensorWindow>());
                Assert.Contains(t.DialogTexts, d => d.StartsWith("127.0.0.1 Mivelin device not responding"));

                // The refuser is stopped first so the simulator can take port 23 for the final,
                // successful connect.
                t.StartSimulator("EA", "TH", 23);
                address.Text = "127.0.0.1";
                TestSupport.Click(mw, "ConnectButton");
                Assert.Contains("S/N:123456", Application.OpenForms.OfType<SensorWindow>().Single().Text);
            }
        }

        [Fact]
        public void StartupSettingsRoundTripThroughTheDialogAndIniFile()
        {
            using (TestSupport t = new TestSupport())
            {
                // With the ini file deleted, the window starts from DefaultBaudRate. A second
                // MainWindow, never shown, must then read the saved baud rate and interface back
                // from the file.
                File.Delete("SelsaRa.ini");
                MainWindow mw = new MainWindow();
                mw.Show();
                Assert.Equal(GlobalFunctions.DefaultBaudRate, mw.ComPortClass.baud_rate);
                string[] nics = mw.NetInterfacesComboBox.Items.Cast<string>().ToArray();
                t.DialogAnswer = config =>
                {
                    // Index 5 of the baud list is expected to be 115200. The interface is chosen
                    // by clicking the control that matches the last entry of the main window's
                    // list.
                    TestSupport.Find<ComboBox>(config, "COM_PortBR").SelectedIndex = 5;
                    TestSupport.Click(config, nics.Last());
                };
                TestSupport.Click(mw, "Startup Configuration");
                Assert.Equal(115200, mw.ComPortClass.baud_rate);
                Assert.Equal(nics.Length - 1, mw.NetInterfacesComboBox.SelectedIndex);

                MainWindow restarted = new MainWindow();
                Assert.Equal(115200, restarted.ComPortClass.baud_rate);
                Assert.Equal(nics.Length - 1, restarted.NetInterfacesComboBox.SelectedIndex);
                File.Delete("SelsaRa.ini");
            }
        }

        [Fact]
        public void SerialPortThatIsMissingFailsQuietlyAndSendingReportsNoConnection()
        {
            using (TestSupport t = new TestSupport())
            {
                // A missing serial device must make ComPortEnable return false and leave the port
                // closed.
                ComPortClassFunctions port = new ComPortClassFunctions(9600);
                Assert.False(port.ComPortEnable("/dev/ttyMISSING", true, false));
                Assert.False(port.IsOpen());
                string comm = "VE", ans, raw;
                // Even with no port, the command is framed in place: "VE" comes back as "$VE\r",
                // and the call reports CommandError.Connect. The 300 ms pump gives any dialog time
                // to appear, and none may.
                Assert.Equal(SensorWindow.CommandError.Connect, port.SendCommandComPort(ref comm, "*", out ans, out raw));
                Assert.Equal("$VE\r", comm);
                TestSupport.Pump(300);
                Assert.Empty(t.DialogTexts);
            }
        }
    }
}
