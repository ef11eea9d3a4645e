/*
 * These tests exercise the controls that exist only in debug mode. Each sets the static
 * GlobalFunctions.DebugModeEn before opening a window, so the flag stays set for later code in the
 * same process. The window talks to the simulator over loopback. Results are checked through the
 * simulator's command counts and state, through labels that the tests pump the message loop to
 * wait on, and through files the window writes.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Windows.Forms;
using Xunit;

namespace SelsaRa.Tests
{
    public class DebugToolsTests
    {
        // On one machine the program's own datagram is what comes back on port 11000: the test sees it go out and be shown
        [Fact]
        public void UdpBoxSendsACommandAndShowsTheDatagramThatComesBack()
        {
            using (TestSupport t = new TestSupport())
            {
                GlobalFunctions.DebugModeEn = true;
                SensorWindow sw = t.Open(t.StartSimulator("EA", "TH"));
                CheckBox udp = TestSupport.Find<CheckBox>(sw, "UDP_CommandEnCheckBox");
                TestSupport.Click(sw, "UDP_CommandEnCheckBox");
                Assert.True(udp.Checked);
                Label reply = TestSupport.Find<Label>(sw, "CommandReply");
                TestSupport.Find<TextBox>(sw, "CommandStringTextBox").Text = "HP";
                TestSupport.Click(sw, "SendCommButton");
                // The reply shows the command as framed on the wire, "$HP\r\n". TestSocketButton
                // sends VE through the same path.
                Assert.True(TestSupport.Pump(() => reply.Text.EndsWith("$HP\r\n"), 3000), reply.Text);
                TestSupport.Click(sw, "TestSocketButton");
                Assert.EndsWith("$VE\r\n", reply.Text);
                TestSupport.Click(sw, "UDP_CommandEnCheckBox");
                // Reading Available throws ObjectDisposedException here, showing that unchecking
                // the box disposes the socket.
                Assert.Throws<ObjectDisposedException>(() => sw.UDP_Socket.Available);
            }
        }

        [Fact]
        public void NoiseTestWritesOneRowPerRange()
        {
            using (TestSupport t = new TestSupport())
            {
                GlobalFunctions.DebugModeEn = true;
                var sim = t.StartSimulator("EA", "TH");
                SensorWindow sw = t.Open(sim);
                // TurboUpgradeCheckBox is set before the test starts. The noise button stays
                // disabled while the test runs, so waiting for it to re-enable waits for the end,
                // up to 90 s.
                TestSupport.Click(sw, "TurboUpgradeCheckBox");
                TestSupport.Click(sw, "TestNoiseButton");
                Button noise = TestSupport.Find<Button>(sw, "TestNoiseButton");
                Assert.True(TestSupport.Pump(() => noise.Enabled, 90000));
                string[] rows = File.ReadAllLines("AllRangeNoiseTest.csv");
                Assert.Equal("Range,Aver,STDev,Max,Min", rows[0]);
                // The file must hold one row for each range from 0 to 15, in order. The simulator
                // is left on raw range 15, the last one stepped.
                Assert.Equal(Enumerable.Range(0, 16).Select(r => r.ToString()), rows.Skip(1).Select(r => r.Split(',')[0]));
                Assert.Equal(15, sim.RawRange);
            }
        }

        [Fact]
        public void RawAndAmpsKeepReadingAndPowerAfterThem()
        {
            using (TestSupport t = new TestSupport())
            {
                GlobalFunctions.DebugModeEn = true;
                var sim = t.StartSimulator("EA", "TH");
                SensorWindow sw = t.Open(sim);
                // Each mode button must change the polling command: RAW polls SR, AMPS polls SA
                // and POWER polls SP. More than three new polls within 5 s shows reading goes on
                // in that mode, and POWER comes last to return to normal polling.
                foreach (string[] choice in new[] { new[] { "RAW", "SR" }, new[] { "AMPS", "SA" }, new[] { "POWER", "SP" } })
                {
                    TestSupport.Click(sw, choice[0]);
                    int readings = TestSupport.Sent(sim, choice[1]);
                    Assert.True(TestSupport.Pump(() => TestSupport.Sent(sim, choice[1]) > readings + 3, 5000), choice[0]);
                }
            }
        }

        [Fact]
        public void ResetAndALinkCutEndInAReconnectThatResumesMeasuringAndLogging()
        {
            using (TestSupport t = new TestSupport())
            {
                GlobalFunctions.DebugModeEn = true;
                var sim = t.StartSimulator("EA", "TH");
                SensorWindow sw = t.Open(sim);
                // After "RS 8", SP polling must resume within 10 s. Stop must then reach the log,
                // whose text keeps its own spelling "Measurment".
                TestSupport.Click(sw, "ResetButton");
                Assert.Equal(1, TestSupport.Sent(sim, "RS 8"));
                int readings = TestSupport.Sent(sim, "SP");
                Assert.True(TestSupport.Pump(() => TestSupport.Sent(sim, "SP") > readings + 3, 10000));
                TestSupport.Click(sw, "StartStopButton");
                string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "SelsaRa", "ADR_127_0_0_1.log");
                Assert.True(TestSupport.Pump(() => TestSupport.ReadShared(log).Contains("Measurment: Stop"), 5000));

                TestSupport.Click(sw, "StartStopButton");
                // Measuring is started again and the dialog answer is set to Retry, then the link
                // is cut. The label must count up to the second reconnect attempt.
                t.DialogButton = "Retry";
                sim.Stop();
                Label attempt = TestSupport.Find<Label>(sw, "CommandTexLabel");
                Assert.True(TestSupport.Pump(() => attempt.Text.EndsWith("Reconnect 2"), 10000), attempt.Text);
                // The new simulator takes the old port, so the retried connect finds it. Polling
                // must resume there without the window being disposed.
                var back = t.StartSimulator("EA", "TH", sim.Port);
                Assert.True(TestSupport.Pump(() => TestSupport.Sent(back, "SP") > 3, 15000));
                Assert.False(sw.IsDisposed);
            }
        }
    }
}
