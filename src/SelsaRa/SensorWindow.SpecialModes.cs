/*
 * Handles two head-specific modes of a sensor window through SendCommand. For PD heads it reads
 * and switches the low-frequency power mode, and fills the pulse-width box with the frequencies
 * the device lists, sending a new choice back before rereading the settings. For water-flow heads
 * it reads the alarm limits and the temperature offset, shifts the offset so the present
 * outlet-inlet difference reads zero, and opens the power calculator.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace SelsaRa
{
    public partial class SensorWindow
    {
        #region Low frequency power mode (PD heads)

        // LF -> *0 or *1
        private void CheckLowFreqPowerModeEnable()
        {
            string ans;
            // Set to REGULAR first so a non-PD head, a failed command or a "*0" reply all leave
            // the regular mode.
            currentSensor.ExtraMode = GlobalFunctions.SpecialMode.REGULAR;
            if (currentSensor.Type == SensorType.PD && SendCommand("LF", "", out ans) && ans.Contains("*1"))
            {
                currentSensor.ExtraMode = GlobalFunctions.SpecialMode.LOW_FREQ_POWER;
            }
        }

        private bool LowFreqPowerMode(bool enable)
        {
            string ans;
            return SendCommand("LF " + (enable ? "1" : "0"), "", out ans) && ans.StartsWith("*");
        }

        // LQ -> * <current, from 1> <frequency> <frequency> ...
        private void GetFreqOfLowFreqPowerMode()
        {
            string ans;
            // The handler is detached while the list is refilled and reselected so those changes
            // do not run PulseWidthIndexChanged; it is attached again on every path, and removing
            // first keeps it from being attached twice.
            PulseWidthComboBox.SelectedIndexChanged -= new EventHandler(PulseWidthIndexChanged);
            PulseWidthComboBox.Leave -= new EventHandler(PulseWidthIndexChanged);
            if (SendCommand("LQ", "", out ans) && ans.StartsWith("*"))
            {
                try
                {
                    string[] words = GlobalFunctions.RemoveDoubleSpaces(ans.Substring(1)).Split(' ');
                    PulseWidthComboBox.Items.Clear();
                    PulseWidthComboBox.Items.AddRange(words.Skip(1).ToArray());
                    // The first word is the 1-based current choice, the rest the list; example:
                    // "*2 10 20 50" lists 10, 20 and 50 and selects 20.
                    PulseWidthComboBox.SelectedIndex = Convert.ToInt32(words[0]) - 1;
                    PulseWidthGroupBox.Text = "Frequency";
                    PulseWidthGroupBox.Visible = true;
                }
                catch { }
            }
            PulseWidthComboBox.SelectedIndexChanged += new EventHandler(PulseWidthIndexChanged);
            PulseWidthComboBox.Leave += new EventHandler(PulseWidthIndexChanged);
        }

        private void ChangeFreqForLowFreqPowerMode()
        {
            // SelectedIndex counts from 0 and the device from 1, hence the + 1.
            if (!SendCommand("LQ " + (PulseWidthComboBox.SelectedIndex + 1).ToString(), "*"))
            {
                return;
            }
            WaitChangesEnd();
            ResetStatistictValue();
            ReadSettingAndUpdateGUI();
        }

        #endregion

        #region Water-flow meters (WM heads)

        // LM -> * <power max W> <flow min l/min> <flow max l/min> <delta-T max> <inlet T max>
        private void WarningsFlowLimitsReading(out WFA_Limits limits)
        {
            string ans;
            // A fresh object every call, left all 0 when the command fails or a word does not
            // parse.
            limits = new WFA_Limits();
            if (!SendCommand("LM", "", out ans) || !ans.StartsWith("*"))
            {
                return;
            }
            try
            {
                double[] values = GlobalFunctions.RemoveDoubleSpaces(ans.Substring(1)).Split(' ').Select(w => Convert.ToDouble(w)).ToArray();
                limits.UserPowerMax = values[0];
                limits.FlowRateMin = values[1];
                limits.FlowRateMax = values[2];
                limits.DeltaTemperatureMax = values[3];
                limits.InputTemperatureMax = values[4];
            }
            catch { }
        }

        // TO -> *<offset in hundredths of a degree>
        private void WM_GetTemperatureOffset()
        {
            string ans;
            if (SendCommand("TO", "", out ans) && ans.StartsWith("*"))
            {
                try
                {
                    // Kept in hundredths of a degree as the device sends it; an unparsable reply
                    // keeps the old value.
                    dTemperature_offset = Convert.ToInt32(ans.Substring(1).Trim());
                }
                catch { }
            }
        }

        // Offset button: the present outlet-inlet difference reads zero from now on
        private void WMA_TemperatureOffsetChangeEvent(object sender, EventArgs e)
        {
            double delta = T_OUT_Current - T_IN_Current;
            if (MessageBox.Show("Set T:Out-In (now " + delta.ToString("0.00") + "°C) to zero?\nNo laser may be on the head.", Text,
                                MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
            {
                return;
            }
            // Example: offset 12 and a difference of 0.35 °C send "TO 47", since 0.35 × 100 rounds
            // to 35.
            int offset = dTemperature_offset + (int)Math.Round(delta * 100);
            if (!SendCommand("TO " + offset.ToString(), "*"))
            {
                GlobalFunctions.MessagePopUp("Temperature offset change failed!", ref SensorBufferFile, Text);
            }
            // Read back whether or not the change worked, so dTemperature_offset holds what the
            // device reports.
            WM_GetTemperatureOffset();
        }

        private void calculatorToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Modeless, and gets copies of the values at this moment; it does not follow later
            // readings.
            new PowerCalculator(FLOW_Current, T_OUT_Current - T_IN_Current).Show();
        }

        #endregion
    }
}
