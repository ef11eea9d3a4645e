/*
 * Runs a sensor zeroing procedure from a small dialog. Start arms a one-second WinForms timer, and
 * each tick runs a state machine that sends commands through the owning SensorWindow and reads the
 * replies. The machine goes START then PROCESSING, polling until a reply reports COMPLETED or
 * FAILED, then passes through END or ERROR back to IDLE with the timer stopped. Exit during
 * PROCESSING only flags ABORT, so the abort command goes out on the next tick. Save is enabled
 * only after END, and every way out goes through CloseZeroingForm, which hands control back to the
 * sensor window's measuring.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.IO;

namespace SelsaRa
{
    public partial class ZeroingForm : Form
    {
        /// <summary>
        /// IDLE waits for the user; END and ERROR each last one tick, then return to IDLE.
        /// </summary>
        private enum ZeroingState
        {
            IDLE,
            START,
            PROCESSING,
            END,
            ABORT,
            ERROR
        }
        /// <summary>
        /// Taken from the sensor window and passed by ref to every popup.
        /// </summary>
        public StreamWriter LinkToFile;
        private SensorWindow sensorWindow;
        private ZeroingState ZeroingSt;
        /// <summary>
        /// A Forms timer ticks on the UI thread, so the state machine can change controls directly.
        /// </summary>
        private Timer TimerZeroingState = new System.Windows.Forms.Timer();
        /// <summary>
        /// Counts PROCESSING ticks, shown as seconds because the interval is set to 1000 ms.
        /// </summary>
        private int elapsedSeconds;

        public ZeroingForm(SensorWindow SWT)
        {
            this.InitializeComponent();
            this.sensorWindow = SWT;
            this.LinkToFile = this.sensorWindow.SensorBufferFile;

            this.ZeroingStatusLabel.Visible = false;
            this.SaveZeroingButton.Enabled = false;
            this.TimerLabel.Visible = false;
            this.TimerLabelMes.Visible = false;

            this.ZeroingSt = ZeroingState.IDLE;

            // Removes the title-bar close button, so closing normally goes through Exit or Save.
            this.ControlBox = false;
            this.Text = "Zeroing Instrument -  " + sensorWindow.currentSensor.Name + " (s/n:" + sensorWindow.currentSensor.SerialNumber + ")";
        }
        /// <summary>
        /// Stops polling before closing, then resumes measurement in the sensor window and
        /// re-enables its zeroing menu item.
        /// </summary>
        private void CloseZeroingForm()
        {
            this.TimerZeroingState.Stop();
            this.Close();
            this.sensorWindow.CheckEnergyPowerState();
            // go back to measuring
            this.sensorWindow.StartMeasurementFunc();

            this.sensorWindow.Zeroing_ToolStripMenuItem.Enabled = true;
        }
        /// <summary>
        /// While PROCESSING this only marks ABORT, so the next tick sends the abort. In any other
        /// state it closes at once, including START before its first tick has run.
        /// </summary>
        private void ExitZeroingButton_Click(object sender, EventArgs e)
        {
            if (this.ZeroingSt == ZeroingState.PROCESSING)
            {
                this.ZeroingSt = ZeroingState.ABORT;
            }

            else
            {
                CloseZeroingForm();
            }
        }
        private void ZeroinStateMachine()
        {
            // Detached while running so that a tick raised during a call that pumps messages
            // cannot run the machine again. The ABORT, END and ERROR branches return before it is
            // re-attached.
            this.TimerZeroingState.Tick -= new EventHandler(this.TimerZeroingStateTick);

            String rep;
            String cmd;
            switch (this.ZeroingSt)
            {
                case ZeroingState.IDLE:
                    break;

                case ZeroingState.ABORT:
                    cmd = "ZA";
                    bool bCom = this.sensorWindow.SendCommand(cmd, "*", out rep);

                    if (!bCom)
                    {
                        // Substring(1) drops the reply's first character before showing it; every
                        // failure popup here does the same.
                        GlobalFunctions.MessagePopUp("Failed abort zeroing: $" + cmd + "->" + rep.Substring(1), ref this.LinkToFile, this.Text);
                    }
                    else
                    {
                        GlobalFunctions.MessagePopUp("Zeroing aborted \r Quit zeroing mode", ref this.LinkToFile, this.Text);
                        this.CloseZeroingForm();
                    }
                    return;

                case ZeroingState.START:
                    // PY sensors skip HS 4. Other types must accept it before ZE is sent, or the
                    // machine goes to ERROR.
                    if (this.sensorWindow.currentSensor.Type != SensorWindow.SensorType.PY)
                    {
                        if (!this.sensorWindow.SendCommand("HS 4", "*", out rep))
                        {
                            GlobalFunctions.MessagePopUp("Failed start measuring mode: $HS 4->" + rep.Substring(1), ref this.LinkToFile, this.Text);
                            this.ZeroingSt = ZeroingState.ERROR;
                            // break, not return, re-attaches the handler, so the next tick runs
                            // the ERROR case, which stops the timer.
                            break;
                        }
                    }
                    // start zeroing
                    cmd = "ZE";
                    if (!this.sensorWindow.SendCommand(cmd, "*", out rep))
                    {
                        GlobalFunctions.MessagePopUp("Failed to start zeroing: $" + cmd + "->" + rep.Substring(1), ref this.LinkToFile, this.Text);
                        this.ZeroingSt = ZeroingState.ERROR;
                    }
                    else
                    {
                        this.StartZeroingButton.Enabled = false;
                        this.ZeroingSt = ZeroingState.PROCESSING;
                        this.ZeroingStatusLabel.Visible = true;
                        this.ZeroingStatusLabel.Text = "Zeroing in progress";
                        this.ZeroingStatusLabel.ForeColor = Color.Black;

                        this.TimerLabel.Visible = true;
                        this.TimerLabelMes.Visible = true;
                        // The counter is shown unpadded here, e.g. "0"; PROCESSING pads it to two
                        // digits.
                        this.elapsedSeconds = 0;
                        this.TimerLabel.Text = this.elapsedSeconds.ToString();
                    }
                    break;

                case ZeroingState.PROCESSING:
                    cmd = "ZQ";
                    // Each tick polls with ZQ. A reply containing neither FAILED nor COMPLETED
                    // leaves the state at PROCESSING for the next poll.
                    if (!this.sensorWindow.SendCommand(cmd, "*ZEROING", out rep))
                    {
                        GlobalFunctions.MessagePopUp("Failed zeroing: $" + cmd + "->" + rep.Substring(1), ref this.LinkToFile, this.Text);
                        this.ZeroingSt = ZeroingState.ERROR;
                    }
                    else
                    {
                        // FAILED is checked first, so a reply containing both words counts as a
                        // failure.
                        if (rep.Contains("FAILED"))
                        {
                            this.ZeroingStatusLabel.Text = "Zeroing failed";
                            this.ZeroingStatusLabel.ForeColor = Color.Tomato;
                            this.ZeroingSt = ZeroingState.ERROR;
                        }
                        else
                        {
                            if (rep.Contains("COMPLETED"))
                            {
                                this.ZeroingStatusLabel.Text = "Zeroing completed";
                                this.ZeroingStatusLabel.ForeColor = Color.Black;
                                this.ZeroingSt = ZeroingState.END;
                            }
                            // update timer value
                            this.elapsedSeconds++;
                            // The COMPLETED tick is still counted. For example, the fifth poll
                            // shows "05" and the twelfth shows "12".
                            this.TimerLabel.Text = this.elapsedSeconds.ToString("00");
                        }
                    }
                    break;

                // END enables Save, the only route to ZS. Because return skips re-attaching,
                // StartZeroingButton_Click must add the handler again.
                case ZeroingState.END:
                    this.StartZeroingButton.Enabled = true;
                    this.SaveZeroingButton.Enabled = true;
                    this.TimerZeroingState.Stop();
                    this.ZeroingSt = ZeroingState.IDLE;
                    return;

                case ZeroingState.ERROR:
                    this.StartZeroingButton.Enabled = true;
                    this.SaveZeroingButton.Enabled = false;
                    this.TimerZeroingState.Stop();
                    this.ZeroingSt = ZeroingState.IDLE;
                    return;
            }

            // Reached only from the IDLE, START and PROCESSING paths.
            this.TimerZeroingState.Tick += new EventHandler(this.TimerZeroingStateTick);
        }
        private void TimerZeroingStateTick(object sender, EventArgs e)
        {
            this.ZeroinStateMachine();
        }
        private void StartZeroingButton_Click(object sender, EventArgs e)
        {
            this.TimerZeroingState.Interval = 1000; // run every 1 second
            // Removing before adding keeps exactly one handler, whether or not the last run left
            // one attached.
            this.TimerZeroingState.Tick -= new EventHandler(this.TimerZeroingStateTick);
            this.TimerZeroingState.Tick += new EventHandler(this.TimerZeroingStateTick);
            this.TimerZeroingState.Start();

            // Ticks come from the message loop after this handler returns, so the first tick
            // already sees START.
            this.ZeroingSt = ZeroingState.START;
        }
        private void SaveZeroingButton_Click(object sender, EventArgs e)
        {
            String cmd = "ZS";
            String rep;
            // On success the dialog closes. On failure it stays open, so the user can retry or
            // exit.
            if (!sensorWindow.SendCommand(cmd, "*SAVED", out rep))
            {
                GlobalFunctions.MessagePopUp("Failed to save zeroing: $" + cmd + "->" + rep.Substring(1), ref this.LinkToFile, this.Text);
            }
            else
            {
                GlobalFunctions.MessagePopUp("Zeroing saved \rQuitting zeroing mode", ref this.LinkToFile, this.Text);
                this.CloseZeroingForm();
            }
        }
    }
}
