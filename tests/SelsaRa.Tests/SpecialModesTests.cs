/*
 * Checks the modes that depend on the codes given to StartSimulator. The SI head switches between
 * power and low-frequency power with a choice of frequency. The WM device shows water-flow
 * readings against a power limit over five chart curves and can zero its temperature difference.
 * Each test drives SensorWindow through TestSupport and compares the window's controls or private
 * fields with the MeterSimulator's state.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace SelsaRa.Tests
{
    public class SpecialModesTests
    {
        /// <summary>
        /// The mode button's text names the mode a click switches to, so it reads "Power" while
        /// low-frequency power is on.
        /// </summary>
        [Fact]
        public void PhotodiodeSwitchesToLowFrequencyPowerAndChoosesAFrequency()
        {
            using (TestSupport t = new TestSupport())
            {
                var sim = t.StartSimulator("EA", "SI");
                SensorWindow sw = t.Open(sim);
                Button mode = TestSupport.Find<Button>(sw, "SetMeasurementValueButton");
                Assert.Equal("Low Freq. Power", mode.Text);
                TestSupport.Click(sw, "SetMeasurementValueButton");
                Assert.True(sim.LowFreqPower);
                Assert.Equal("Power", mode.Text);
                ComboBox frequencies = TestSupport.Find<ComboBox>(sw, "PulseWidthComboBox");
                Assert.Equal("Frequency", TestSupport.Find<GroupBox>(sw, "PulseWidthGroupBox").Text);
                Assert.Equal(new[] { "1Hz", "5Hz", "10Hz", "50Hz", "100Hz" }, frequencies.Items.Cast<string>());
                // Index 3 is "50Hz", and the device must receive index 4: the device's index is
                // one more than the list position.
                frequencies.SelectedIndex = 3;
                Assert.Equal(4, sim.LowFreqIndex);
                // StatisticArrayPointer is read by reflection. A rise of more than 3 within 5 s
                // shows readings keep arriving in the new mode.
                int readings = TestSupport.Field<int>(sw, "StatisticArrayPointer");
                Assert.True(TestSupport.Pump(() => TestSupport.Field<int>(sw, "StatisticArrayPointer") > readings + 3, 5000));

                TestSupport.Click(sw, "SetMeasurementValueButton");
                Assert.False(sim.LowFreqPower);
                Assert.Equal("Low Freq. Power", mode.Text);
            }
        }

        [Fact]
        public void WaterFlowReadingTurnsRedPastALimitAndFillsFiveCurves()
        {
            using (TestSupport t = new TestSupport())
            {
                var sim = t.StartSimulator("WM", "TH");
                // The limit is set before the window opens, because the window reads it from the
                // device as UserPowerMax.
                sim.Limits[0] = 50;
                SensorWindow sw = t.Open(sim);
                Assert.Equal(SensorWindow.SensorType.WM, sw.currentSensor.Type);
                Assert.Equal(50, sw.WFAlimits.UserPowerMax);
                TestSupport.Click(sw, "OpenChartButton");
                Label power = TestSupport.Find<Label>(sw, "MeasurementValueLabel");
                // The reading must turn red once past the limit of 50, while the flow figure on
                // AdditionalData3 stays black.
                Assert.True(TestSupport.Pump(() => power.ForeColor == Color.Red, 5000), power.Text);
                Assert.Equal(Color.Black, TestSupport.Find<Label>(sw, "AdditionalData3").ForeColor);
                Assert.EndsWith(" l/m", TestSupport.Find<Label>(sw, "AdditionalData3").Text);
                // The trailing C and ° are stripped before parsing.
                Assert.InRange(double.Parse(TestSupport.Find<Label>(sw, "AdditionalData1").Text.TrimEnd('C', '°')), 19.9, 20.1);    // the inlet temperature
                // The chart is opened before these checks, and all five curves must already hold
                // points.
                Assert.Equal(5, sw.GraphsChart.myGraphControl.GraphPane.CurveList.Count);
                Assert.All(sw.GraphsChart.myGraphControl.GraphPane.CurveList, c => Assert.NotEmpty(c.Points));
            }
        }

        [Fact]
        public void OffsetButtonZeroesTheTemperatureDifference()
        {
            using (TestSupport t = new TestSupport())
            {
                var sim = t.StartSimulator("WM", "TH");
                // The laser is off, and a 500 ms pump lets readings arrive before the offset
                // button is pressed and its dialog confirmed with OK.
                sim.LaserOn = false;
                SensorWindow sw = t.Open(sim);
                TestSupport.Pump(500);
                t.DialogButton = "OK";
                TestSupport.Click(sw, "SetMeasurementValueButton");
                Assert.InRange(sim.TemperatureOffset, 33, 37);
                // The offset the device stored must equal the one the window keeps in
                // dTemperature_offset.
                Assert.Equal(sim.TemperatureOffset, TestSupport.Field<int>(sw, "dTemperature_offset"));
            }
        }
    }
}
