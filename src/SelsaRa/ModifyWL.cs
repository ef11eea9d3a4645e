/*
 * Adds, modifies or removes a wavelength on the sensor held by a SensorWindow, chosen by the
 * change type given to the constructor. The constructor sets the scroll range from the sensor
 * limits. For remove, it shows only the list group and fills it with the used entries of ListWLs.
 * The OK and Remove buttons share one handler, which sends a command through SendCommand and then
 * calls SaveCurrentState. Any failure shows a popup and leaves the form open. Both Cancel buttons
 * and success go through CloseModifyForm, which refreshes the sensor window.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace SelsaRa
{
    public partial class ModifyWL : Form
    {
        /// <summary>
        /// Taken from the sensor window's buffer file and passed by ref to every popup.
        /// </summary>
        public StreamWriter LinkToFile;
        private SensorWindow sensorWindow;
        private SensorWindow.WL_ChangeType ChangeType;
        /// <summary>
        /// Maps a list box position to the index in ListWLs it came from. For example, ListWLs
        /// {"500","NONE","650"} lists 500 and 650 and stores [0,2,0]; unused tail slots stay 0.
        /// </summary>
        private int[] LUT_WL_UsedList_OriginalList;

        public ModifyWL(SensorWindow SWT, SensorWindow.WL_ChangeType CT)
        {
            InitializeComponent();
            this.sensorWindow = SWT;
            this.ChangeType = CT;
            this.LinkToFile = sensorWindow.SensorBufferFile;
            MaxWL.Text = sensorWindow.currentSensor.WL_MAX.ToString();
            MinWL.Text = sensorWindow.currentSensor.WL_MIN.ToString();
            WaveLengthScrollBar.Minimum = sensorWindow.currentSensor.WL_MIN;
            WaveLengthScrollBar.Maximum = sensorWindow.currentSensor.WL_MAX;
            this.RemoveWantedWL_GroupBox.Enabled = false;
            this.RemoveWantedWL_GroupBox.Visible = false;
            // The form is sized to the group box plus equal margins on both sides: 558 + 2*12 =
            // 582 wide and 160 + 2*12 + 30 = 214 high.
            int HW = WavelengthGroupBox.Size.Width + 2 * WavelengthGroupBox.Location.X;
            int LW = WavelengthGroupBox.Size.Height + 2 * WavelengthGroupBox.Location.Y + 30;    // +30 - not realy understood
            Size = new System.Drawing.Size(HW, LW);           
            ChangeWL_button.Enabled = false;
            if (this.ChangeType == SensorWindow.WL_ChangeType.ADD)
            {
                WavelengthGroupBox.Text = "Add Wavelength";
                // Assigning the text raises TextChanged, whose handler enables the OK button.
                EditWL_TextBox.Text = MinWL.Text;
            }
            else if (this.ChangeType == SensorWindow.WL_ChangeType.MODIFY)
            {
                WavelengthGroupBox.Text = "Modify Wavelength";
                EditWL_TextBox.Text = MinWL.Text;
            }
            else if (this.ChangeType == SensorWindow.WL_ChangeType.REMOVE)
            {
                WavelengthGroupBox.Enabled = false;
                WavelengthGroupBox.Visible = false;
                RemoveWantedWL_GroupBox.Enabled = true;
                RemoveWantedWL_GroupBox.Visible = true;
                // Puts the list group where the hidden edit group was, so the size below fits it:
                // 264 + 24 = 288 wide and 138 + 24 + 30 = 192 high.
                RemoveWantedWL_GroupBox.Location = WavelengthGroupBox.Location;
                HW = RemoveWantedWL_GroupBox.Size.Width + 2 * RemoveWantedWL_GroupBox.Location.X;
                LW = RemoveWantedWL_GroupBox.Size.Height + 2 * RemoveWantedWL_GroupBox.Location.Y + 30;    // +30 - not realy understood
                Size = new System.Drawing.Size(HW, LW);
                ListOf_WL_ListBox.Items.Clear();
                LUT_WL_UsedList_OriginalList = new int[sensorWindow.currentSensor.WL_MaxNumber];
                int k = 0;
                for (int i = 0; i < sensorWindow.currentSensor.WL_MaxNumber; i++)
                {
                    string tmpL = sensorWindow.currentSensor.ListWLs[i];
                    // Entries containing "NONE" are unused slots and are left out of the list.
                    if (!tmpL.Contains("NONE"))
                    {
                        LUT_WL_UsedList_OriginalList[k++] = i;
                        ListOf_WL_ListBox.Items.Add(tmpL);
                    }
                }
            }
            this.Text = WavelengthGroupBox.Text + " " + sensorWindow.currentSensor.Name + " (s/n:" + sensorWindow.currentSensor.SerialNumber + ")";            
        }


        private void WaveLengthScrollBar_Scroll(object sender, ScrollEventArgs e)
        {
            // Copying the value into the text box also raises TextChanged.
            EditWL_TextBox.Text = WaveLengthScrollBar.Value.ToString();
            ChangeWL_button.Enabled = true;
        }
        private void EditWL_TextBox_Leave(object sender, EventArgs e)
        {
            // Validation runs only once the button has been enabled by an edit or a scroll.
            if ( ! ChangeWL_button.Enabled ) return;
            try
            {
                // Non-numeric text makes Convert throw, and a value outside Minimum..Maximum makes
                // the scroll bar throw; both fall through to the popup.
                WaveLengthScrollBar.Value = Convert.ToInt32(EditWL_TextBox.Text);
                return;
            }
            catch { ;}
            GlobalFunctions.MessagePopUp("Wavelength Bad Value", ref LinkToFile, this.Text);
        }


        private void CancelButton_Click(object sender, EventArgs e)
        {
            CloseModifyForm();
        }
        private void ChangeWL_button_Click(object sender, EventArgs e)
        {
            string tmp, cmd;
            if (this.ChangeType == SensorWindow.WL_ChangeType.ADD)
            {
                // Finds the first free 1-based slot: the first i+1 whose LUT entry is 0 or greater
                // than i+1. For example, {1,2,4} gives 3 and {1,2,0} also gives 3; if no gap is
                // found, j stays 0.
                int i, j = 0;
                for (i = 0; i < sensorWindow.currentSensor.WL_MaxNumber; i++)
				{
                    int WLIndex = sensorWindow.currentSensor.LUT_for_WL_index[i];
                    int chooseIndex = i + 1;
                    if ((chooseIndex < WLIndex) || (WLIndex == 0))
                    {
                        j = chooseIndex;
                        break;
                    }
				}
                // For example, "WD 3 650".
                cmd = "WD " + j.ToString() + " " + EditWL_TextBox.Text;
                if (!sensorWindow.SendCommand(cmd, "*", out tmp))
                {
                    // Shows the reply without its first character.
                    GlobalFunctions.MessagePopUp("Failed Add WaveLength: $" + cmd + "->" + tmp.Substring(1), ref LinkToFile, this.Text);
                    return;
                }
                // State is saved only after the device accepts the command.
                if(! sensorWindow.SaveCurrentState(false))
                {
                    GlobalFunctions.MessagePopUp("Failed Save New WaveLength", ref LinkToFile, this.Text);
                    return;
                } 
            }
            else if (this.ChangeType == SensorWindow.WL_ChangeType.MODIFY)
            {
                // Modify sends the value alone, with no slot number.
                cmd = "WL " + EditWL_TextBox.Text;
                if (!sensorWindow.SendCommand(cmd, "*", out tmp))
                {
                    GlobalFunctions.MessagePopUp("Failed Modify WaveLength: $" + cmd + "->" + tmp.Substring(1), ref LinkToFile, this.Text);
                    return;
                }
                if (!sensorWindow.SaveCurrentState(false))
                {
                    GlobalFunctions.MessagePopUp("Failed Save Modify WaveLength", ref LinkToFile, this.Text);
                    return;
                } 
            }
            else if (this.ChangeType == SensorWindow.WL_ChangeType.REMOVE)
            {
                // Turns the selection into a 1-based slot; picking 650 in the earlier example
                // gives 2 + 1 = 3.
                int j = LUT_WL_UsedList_OriginalList[ListOf_WL_ListBox.SelectedIndex] + 1;
                // Before the active wavelength is removed, another used slot is made current with
                // "WI".
                if ( j == sensorWindow.currentSensor.WL_CurrentIndex )
                {
                    int tmpj = 0;
                    // Uses the first listed entry unless it is the selected one, and the second
                    // entry otherwise.
                    if (ListOf_WL_ListBox.SelectedIndex != 0) tmpj = LUT_WL_UsedList_OriginalList[0];
                    else if (ListOf_WL_ListBox.SelectedIndex != 1) tmpj = LUT_WL_UsedList_OriginalList[1];
                    tmpj++;
                    cmd = "WI " + tmpj.ToString();
                    if (!sensorWindow.SendCommand(cmd, "*", out tmp))
                    {
                        GlobalFunctions.MessagePopUp("Failed Remove WaveLength: $" + cmd + "->" + tmp.Substring(1), ref LinkToFile, this.Text);
                        return;
                    }
                }
                // Removes the slot only after any switch of the current slot has succeeded.
                cmd = "WE " + j.ToString();
                if (!sensorWindow.SendCommand(cmd, "*", out tmp))
                {
                    GlobalFunctions.MessagePopUp("Failed Remove WaveLength: $" + cmd + "->" + tmp.Substring(1), ref LinkToFile, this.Text);
                    return;
                }
                if (!sensorWindow.SaveCurrentState(false))
                {
                    GlobalFunctions.MessagePopUp("Failed Save New WaveLength", ref LinkToFile, this.Text);
                    return;
                }               
            }           
            // Reached only when every command and the save succeed.
            CloseModifyForm();
        }


        private void CloseModifyForm()
        {
            // The form closes first; then the sensor window rereads its wavelengths and restarts
            // measurement, on both cancel and success.
            Close();
            sensorWindow.ReadWavelengths();
            sensorWindow.StartMeasurementFunc();
        }
        #region "exist Events Handler"
        private void EditWL_TextBox_TextChanged_1(object sender, EventArgs e)
        {
            ChangeWL_button.Enabled = true;
        }
        private void ListOf_WL_ListBox_Click(object sender, EventArgs e)
        {
            // Remove stays disabled until an entry is selected, so SelectedIndex is valid when the
            // shared click handler uses it.
            if (ListOf_WL_ListBox.SelectedIndex >= 0)
                RemoveButton.Enabled = true;
        }
        #endregion
    }
}
