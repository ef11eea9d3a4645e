/*
 * These tests check pulse-energy reading from pyroelectric (PY) and thermal (TH) heads. The
 * simulator streams pulses in binary mode 4, ASCII mode 3 or text mode 2. Each test opens a window
 * on it and waits on labels, on private fields read through TestSupport.Field, or on the
 * simulator's recorded state. Faults are injected through the simulator's one-shot flags, and the
 * tests check the missed-pulse count and that the energies stay correct.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace SelsaRa.Tests
{
    public class EnergyTests
    {
        /// <summary>
        /// Zero slots are dropped from the statistics array, and every remaining value must lie
        /// within ±5% of the target. For a target of 1e-3 J that means 0.95e-3 to 1.05e-3.
        /// </summary>
        private static void AssertEnergiesNear(SensorWindow sw, double energy)
        {
            double[] values = TestSupport.Field<double[]>(sw, "StatisticCurrentValueArray").Where(v => v != 0).ToArray();
            Assert.NotEmpty(values);
            Assert.All(values, v => Assert.InRange(v, energy * 0.95, energy * 1.05));
        }

        [Fact]
        public void PyroBinaryStreamGivesEnergyRateAndMissedPulses()
        {
            using (TestSupport t = new TestSupport())
            {
                var sim = t.StartSimulator("EA", "PY");
                sim.PulseRate = 20;
                SensorWindow sw = t.Open(sim);
                // Connecting a PY head is expected to leave the simulator streaming in binary mode
                // 4 without any button press.
                Assert.Equal(4, sim.CS_Mode);
                Label rate = TestSupport.Find<Label>(sw, "AdditionalData3");
                Assert.True(TestSupport.Pump(() => rate.Text == "20.00Hz", 5000), rate.Text);
                // One block arrives split across reads and one pulse is left out. The dropped
                // pulse must raise the missed count to exactly 1, and the split block must still
                // decode to correct energies.
                sim.SplitNextBlock = true;
                sim.DropNextPulse = true;
                Label missed = TestSupport.Find<Label>(sw, "CountMissPulseLabel");
                Assert.True(TestSupport.Pump(() => missed.Text == "1", 5000));
                TestSupport.Pump(500);
                AssertEnergiesNear(sw, 1e-3);
                Assert.EndsWith("J", TestSupport.Find<Label>(sw, "AveragePrintLabel").Text);
            }
        }

        [Fact]
        public void PyroAsciiStreamGivesEnergyAndMissedPulses()
        {
            using (TestSupport t = new TestSupport())
            {
                GlobalFunctions.DebugModeEn = true;
                var sim = t.StartSimulator("EA", "PY");
                sim.PulseEnergy = 2e-3;
                SensorWindow sw = t.Open(sim);
                // The mode-3 button switches the stream to ASCII. Pumping 500 ms before the drop
                // lets pulses arrive first, so the missing one lies between readings.
                TestSupport.Click(sw, "StartCS_mode3_Button");
                Assert.Equal(3, sim.CS_Mode);
                Label missed = TestSupport.Find<Label>(sw, "CountMissPulseLabel");
                TestSupport.Pump(500);
                sim.DropNextPulse = true;
                Assert.True(TestSupport.Pump(() => missed.Text == "1", 5000));
                Assert.Equal("CS3", TestSupport.Find<Label>(sw, "CS_mode_label").Text);
                AssertEnergiesNear(sw, 2e-3);
            }
        }

        [Fact]
        public void QuietTextStreamIsNotTakenForALostLink()
        {
            using (TestSupport t = new TestSupport())
            {
                GlobalFunctions.DebugModeEn = true;
                var sim = t.StartSimulator("EA", "PY");
                SensorWindow sw = t.Open(sim);
                TestSupport.Click(sw, "StartCS_mode2_Button");
                // A rate of 0 stops the pulses while the stream stays in mode 2. Pump returns
                // false only if 15 s pass with the mode unchanged and no QU command sent.
                TestSupport.Find<TextBox>(sw, "SimulFreqTextBox").Text = "0";
                TestSupport.Click(sw, "SimulFreqButton");
                Assert.Equal(0, sim.PulseRate);
                Assert.False(TestSupport.Pump(() => sim.CS_Mode != 2 || TestSupport.Sent(sim, "QU") > 0, 15000));    // longer than the 10 s without data
            }
        }

        [Fact]
        public void BinaryStreamRowsCarryTheStreamTimeStampsUnderTheirHeader()
        {
            using (TestSupport t = new TestSupport())
            {
                GlobalFunctions.DebugModeEn = true;
                SensorWindow sw = t.Open(t.StartSimulator("EA", "PY"));
                TestSupport.Click(sw, "StartCS_mode4_Button");
                TestSupport.Pump(2000);
                sw.Close();
                TestSupport.Pump(100);
                string[] lines = File.ReadAllLines(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "SelsaRa", "ADR_127_0_0_1.csv"));
                // The rows are taken from after the last binary-stream header up to the next line
                // that contains "Mode". Two seconds of streaming at 10 Hz gives about 20 rows,
                // hence the range 10 to 30.
                string[][] rows = lines.Skip(Array.LastIndexOf(lines, "Time(uS),Value,Unit") + 1).TakeWhile(l => !l.Contains("Mode")).Select(l => l.Split(',')).ToArray();
                Assert.InRange(rows.Length, 10, 30);
                Assert.All(rows, r => Assert.Equal("J", r[2]));
                // At 10 Hz the pulses are 100000 µs apart, and steps from 50000 to 150000 µs are
                // accepted.
                long[] times = rows.Select(r => long.Parse(r[0])).ToArray();
                Assert.All(times.Zip(times.Skip(1), (a, b) => b - a), step => Assert.InRange(step, 50000, 150000));    // pulses at 10 Hz
            }
        }

        [Fact]
        public void CommandDuringTheStreamIsAnsweredAndTheStreamResumes()
        {
            using (TestSupport t = new TestSupport())
            {
                var sim = t.StartSimulator("EA", "PY");
                SensorWindow sw = t.Open(sim);
                TestSupport.Pump(500);
                TestSupport.Find<TextBox>(sw, "CommandStringTextBox").Text = "SF";
                TestSupport.Click(sw, "SendCommButton");
                // SF is answered in the middle of the stream. The simulator must then return to
                // mode 4, and StatisticArrayPointer must advance by more than 3 pulses.
                Assert.Contains("*1.000E+1", TestSupport.Find<Label>(sw, "CommandReply").Text);
                Assert.True(TestSupport.Pump(() => sim.CS_Mode == 4, 3000));
                int pulses = TestSupport.Field<int>(sw, "StatisticArrayPointer");
                Assert.True(TestSupport.Pump(() => TestSupport.Field<int>(sw, "StatisticArrayPointer") > pulses + 3, 3000));
                TestSupport.Click(sw, "SendCommButton");
                // A total of 2 means SF was sent only by the two clicks.
                Assert.Equal(2, TestSupport.Sent(sim, "SF"));
            }
        }

        [Fact]
        public void ThermalHeadIntegratesAPulse()
        {
            using (TestSupport t = new TestSupport())
            {
                var sim = t.StartSimulator("EA", "TH");
                // A 2 J pulse every 2 s means several pulses fall within the 10 s wait.
                sim.PulseEnergy = 2.0;
                sim.PulseRate = 0.5;
                SensorWindow sw = t.Open(sim);
                TestSupport.Click(sw, "SetMeasurementValueButton");
                Assert.Equal(3, sim.MeasureMode);
                Label state = TestSupport.Find<Label>(sw, "AdditionalData1");
                Label value = TestSupport.Find<Label>(sw, "MeasurementValueLabel");
                List<string> states = new List<string>();
                // Each change of the state label is recorded while waiting for a value of about 2
                // J, meaning text starting "2.0" or "1.9". The recorded states must include
                // INTEGRATION.
                Assert.True(TestSupport.Pump(() =>
                {
                    if (states.LastOrDefault() != state.Text) states.Add(state.Text);
                    return value.Text.StartsWith("2.0") || value.Text.StartsWith("1.9");
                }, 10000), value.Text);
                Assert.Contains("INTEGRATION", states);
                Assert.EndsWith("J", value.Text);
            }
        }
    }
}
