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
        [Fact]
        public void UdpBoxOpensTheSocketCarriesACommandAndClosesIt()
        {
            using (TestSupport t = new TestSupport())
            {
                GlobalFunctions.DebugModeEn = true;
                SensorWindow sw = t.Open(t.StartSimulator("EA", "TH"));
                CheckBox udp = TestSupport.Find<CheckBox>(sw, "UDP_CommandEnCheckBox");
                udp.Checked = true;
                Assert.True(udp.Checked);
                TestSupport.Find<TextBox>(sw, "CommandStringTextBox").Text = "HP";
                TestSupport.Click(sw, "SendCommandButton_Click");
                Assert.True(TestSupport.Pump(() => (TestSupport.Field<string>(sw, "UDP_ReplyText") ?? "").Contains("$HP\r\n"), 3000));
                TestSupport.Click(sw, "TestSocketButton_Click");
                Assert.Contains("$VE", TestSupport.Find<Label>(sw, "CommandReply").Text);
                udp.Checked = false;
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
                TestSupport.Find<CheckBox>(sw, "TurboUpgradeCheckBox").Checked = true;
                TestSupport.Click(sw, "TestNoise_Click");
                Button noise = TestSupport.Find<Button>(sw, "TestNoiseButton");
                Assert.True(TestSupport.Pump(() => noise.Enabled, 90000));
                string[] rows = File.ReadAllLines("AllRangeNoiseTest.csv");
                Assert.Equal("Range,Aver,STDev,Max,Min", rows[0]);
                Assert.Equal(Enumerable.Range(0, 16).Select(r => r.ToString()), rows.Skip(1).Select(r => r.Split(',')[0]));
                Assert.Equal(15, sim.RawRange);
            }
        }

        [Fact]
        public void ResetClosesTheLinkAndTheReconnectResumesMeasuring()
        {
            using (TestSupport t = new TestSupport())
            {
                var sim = t.StartSimulator("EA", "TH");
                SensorWindow sw = t.Open(sim);
                TestSupport.Click(sw, "TestResetButton_Click");
                int hp = sim.Commands.Count(c => c == "HP");
                Assert.True(TestSupport.Pump(() => sim.Commands.Count(c => c == "HP") > hp, 10000));
                int readings = sim.Commands.Count(c => c == "SP");
                Assert.True(TestSupport.Pump(() => sim.Commands.Count(c => c == "SP") > readings + 3, 10000));
                Assert.Contains("RS 8", sim.Commands);
                Assert.False(sw.IsDisposed);
            }
        }
    }
}
